/*
 * Lists the teams that may be a given user's primary team, sorted by name, together with the
 * user's current primary team when it is among them. The caller needs EditTeams permission, and an
 * unknown user id raises an OperationValidationException.
 */
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

public class GetUserTeamsRequestHandler : IRequestHandler<GetUserTeamsRequest, GetUserTeamsResponse>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;

    public GetUserTeamsRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
    }

    public async Task<GetUserTeamsResponse> Handle(GetUserTeamsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        if (user == null)
        {
            throw new OperationValidationException($"User with ID {request.UserId} not found.");
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Every team is loaded and then filtered in memory with CanBePrimaryTeamForUser for this
        // user.
        var possiblePrimaryTeams = teams.Where(a => a.CanBePrimaryTeamForUser(request.UserId))
            .Select(a => new TeamModel(a.TeamId, a.Name))
            .OrderBy(a => a.Name)
            .ToArray();

        // The double negation means that some candidate has this id, so a stored team that is no
        // longer eligible is reported as null; for example, stored team 4 with candidates 2 and 7
        // gives null.
        var primaryTeamId = user.PrimaryTeamId is not null && !possiblePrimaryTeams.All(a => a.TeamId != user.PrimaryTeamId)
            ? user.PrimaryTeamId
            : null;

        return new(possiblePrimaryTeams, primaryTeamId);
    }
}
