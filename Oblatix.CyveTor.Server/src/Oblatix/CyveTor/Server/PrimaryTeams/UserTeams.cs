using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

[UiRequest(UiRequestAccess.Authenticated)]
public record GetUserTeamsRequest(int UserId) : IRequest<GetUserTeamsResponse>;

public record GetUserTeamsResponse(TeamModel[] Teams, int? PrimaryTeamId);

public record TeamModel(int TeamId, string Name);

public static class TeamExtensions
{
    /// <summary>
    /// A user's primary team is one of the teams it is a member of.
    /// </summary>
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
    {
        return team.Members.Any(a => a.UserId == userId);
    }
}
