using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Screenshots lie in the data folder under screenshots/&lt;user id&gt;.
/// </summary>
public class ScreenshotsDiagnosticsService(JsonFileStore store)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(store.Directory, "screenshots", userId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
