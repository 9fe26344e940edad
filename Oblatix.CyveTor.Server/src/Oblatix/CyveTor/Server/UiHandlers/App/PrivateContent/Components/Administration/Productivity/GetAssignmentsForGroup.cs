/*
 * Declares the request and response shapes for reading one report group's productivity
 * assignments, plus factory methods that map assignee types, teams and users into id/name or
 * type/name models. The group is identified by an int type and a key string, as in the assign
 * request.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.AuthenticatedOnly)]
public record GetProductivityAssignmentsForGroupRequest(int GroupType, string GroupKey) : IRequest<GetProductivityAssignmentsForGroupResponse>;

public record GetProductivityAssignmentsForGroupResponse(
    AssigneeTypeNameModel[] AssigneeTypeNames,
    AssigneeNameModel[] Teams,
    AssigneeNameModel[] Users,
    GroupAssignmentModel[] Assignments);

public record AssigneeTypeNameModel(AssigneeTypeModel AssigneeType, string Name)
{
    /// <summary>
    /// The domain assignee type is converted to its UI model, and the name is copied as is.
    /// </summary>
    public static AssigneeTypeNameModel Create(AssigneeTypeName assigneeTypeName)
        => new(assigneeTypeName.Type.ToAssigneeTypeModel(), assigneeTypeName.Name);
}

public record AssigneeNameModel(int Id, string Name)
{
    public static AssigneeNameModel Create(Team team)
        => new(team.TeamId, team.Name);

    /// <summary>
    /// A user is listed under its DisplayName, while a team is listed under its Name. Both use
    /// their own id as Id.
    /// </summary>
    public static AssigneeNameModel Create(ServerUser user)
        => new(user.UserId, user.DisplayName);
}
