using System.Text.Json;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// A user's annual leave allowance.
/// </summary>
public record AnnualLeave(int Id, int UserId);

/// <summary>
/// The annual leaves file of the data folder.
/// </summary>
public class AnnualLeaveDatabase(JsonFileStore store)
{
    private const string StoreName = "annualLeaves";

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(store.Read<List<JsonObject>>(StoreName).Select(a => a.Deserialize<AnnualLeave>(JsonFileStore.Options)!).ToArray());
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        store.Update<List<JsonObject>, int>(StoreName, leaves => leaves.RemoveAll(a => (int?)a["id"] == id));
        return Task.CompletedTask;
    }
}

/// <summary>
/// The leave types file of the data folder, the types of the server's one tenant.
/// </summary>
public class LeaveTypeDatabase(JsonFileStore store)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        store.Write("leaveTypes", new List<JsonObject>());
        return Task.CompletedTask;
    }
}
