/*
 * Sets or clears a user's primary team from the UI. After the EditTeams check, the handler returns
 * Unit without error and changes nothing in four cases: the user is missing, the user already has
 * the requested team, the signed-in user may not perform SetPrimaryTeam on them, or the named team
 * is missing or not eligible. Only otherwise does IUserService write the change.
 */
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

/// <summary>
/// A null TeamId clears the user's primary team.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record SetPrimaryTeamRequest(int UserId, int? TeamId) : IRequest<Unit>;

public class SetPrimaryTeamRequestHandler : IRequestHandler<SetPrimaryTeamRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;

    public SetPrimaryTeamRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserService userService,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userService = userService;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
    }

    public async Task<Unit> Handle(SetPrimaryTeamRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

        var toSetUser = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // The equality also holds when both values are null, so clearing an already empty primary
        // team does nothing.
        if (toSetUser == null || toSetUser.PrimaryTeamId == request.TeamId)
        {
            return Unit.Value;
        }

        // Permission is checked against the signed-in user's id from IUserAccessor, in addition to
        // the EditTeams token check above.
        bool allowedToSetPrimaryTeam = await _userService.CheckAllowedOperationsAsync(toSetUser,
            _userAccessor.User.UserId,
            ServerUserOperation.SetPrimaryTeam,
            cancellationToken).ConfigureAwait(false);

        if (!allowedToSetPrimaryTeam)
        {
            return Unit.Value;
        }

        // Eligibility is checked only when a team is named, so clearing skips it. A missing team
        // makes the null-conditional yield null, and the != true test treats that as ineligible.
        if (request.TeamId != null)
        {
            var team = await _teamDatabase.GetAsync(request.TeamId.Value, cancellationToken).ConfigureAwait(false);
            if (team?.CanBePrimaryTeamForUser(request.UserId) != true)
            {
                return Unit.Value;
            }
        }

        await _userService.SetPrimaryTeamAsync(request.UserId, request.TeamId, cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
