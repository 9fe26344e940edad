using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// The leaves file of the data folder: each leave names its user by userId.
/// </summary>
public class LeaveService(JsonFileStore store)
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        store.Update<List<JsonObject>, int>("leaves", leaves => leaves.RemoveAll(a => (int?)a["userId"] == userId));
        return Task.CompletedTask;
    }
}
