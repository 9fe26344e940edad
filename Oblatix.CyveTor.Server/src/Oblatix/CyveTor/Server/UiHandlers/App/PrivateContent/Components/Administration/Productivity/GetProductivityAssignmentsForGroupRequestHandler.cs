/*
 * Answers the productivity administration screen for one report group. It first checks that the
 * caller may edit productivity, then loads all teams and the users that are not archived. It
 * returns those, sorted by name, together with the translated assignee type names and the stored
 * assignments of that group. The group is built from the request's group type, cast to
 * ReportGroupType and mapped to an assignment group type, plus the request's group key. Each
 * stored assignment is kept only when its key's group compares equal with == to that group.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

/// <summary>
/// The assignments of one group, with the teams, users and assignee types to choose from;
/// requires EditProductivity.
/// </summary>
public class GetProductivityAssignmentsForGroupRequestHandler : IRequestHandler<GetProductivityAssignmentsForGroupRequest, GetProductivityAssignmentsForGroupResponse>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _appSettings;
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly ITranslation _translation;

    public GetProductivityAssignmentsForGroupRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings appSettings,
        TeamDatabase teamDatabase,
        IUserDatabase userDatabase,
        ITranslation translation)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettings = appSettings;
        _teamDatabase = teamDatabase;
        _userDatabase = userDatabase;
        _translation = translation;
    }

    public async Task<GetProductivityAssignmentsForGroupResponse> Handle(GetProductivityAssignmentsForGroupRequest request, CancellationToken cancellationToken)
    {
        // Runs before any database read, so a caller without EditProductivity causes no loading.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        var group = new AssignmentGroup(((ReportGroupType)request.GroupType).ToAssignmentGroupType(), request.GroupKey);
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Archived users are left out and so are not offered as assignees, while teams are taken
        // in full.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

        return new GetProductivityAssignmentsForGroupResponse(
            AssigneeTypeNames.Get(_translation).Select(AssigneeTypeNameModel.Create).ToArray(),
            teams.Select(AssigneeNameModel.Create).OrderBy(a => a.Name).ToArray(),
            users.Select(AssigneeNameModel.Create).OrderBy(a => a.Name).ToArray(),
            _appSettings.GetSnapshot().GetProductivityAndCategoryAssignments(true, true)
                .Where(a => a.Key.Group == group)
                .Select(GroupAssignmentModel.Create)
                .ToArray());
    }
}
