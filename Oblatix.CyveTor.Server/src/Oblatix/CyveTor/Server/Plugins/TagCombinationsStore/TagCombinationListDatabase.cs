using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

/// <summary>
/// The tag combination lists file of the data folder, the lists of the server's one tenant.
/// </summary>
public class TagCombinationListDatabase(JsonFileStore store)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        store.Write("tagCombinationLists", new List<JsonObject>());
        return Task.CompletedTask;
    }
}
