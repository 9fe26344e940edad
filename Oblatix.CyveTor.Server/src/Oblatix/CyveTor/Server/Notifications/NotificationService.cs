using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// The notifications file of the data folder: each notification names its user by userId.
/// </summary>
public class NotificationService(JsonFileStore store)
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        store.Update<List<JsonObject>, int>("notifications", notifications => notifications.RemoveAll(a => (int?)a["userId"] == userId));
        return Task.CompletedTask;
    }
}
