using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Shared.Teams;

public record TeamMember(int UserId);

public record Team
{
    public int TeamId { get; init; }
    public string Name { get; init; } = "";
    public TeamMember[] Members { get; init; } = [];

    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

/// <summary>
/// The teams file of the data folder.
/// </summary>
public class TeamDatabase(JsonFileStore store)
{
    private const string StoreName = "teams";

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(store.Read<List<Team>>(StoreName).ToArray());
    }

    public async Task<Team?> GetAsync(int teamId, CancellationToken cancellationToken)
    {
        return (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(a => a.TeamId == teamId);
    }

    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        store.Update<List<Team>, int>(StoreName, teams =>
        {
            var index = teams.FindIndex(a => a.TeamId == team.TeamId);
            if (index < 0)
                teams.Add(team);
            else
                teams[index] = team;
            return index;
        });
        return Task.FromResult(team);
    }
}
