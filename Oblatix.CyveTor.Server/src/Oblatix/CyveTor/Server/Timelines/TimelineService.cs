/*
 * Keeps timelines as one list under the "timelines" name of the JSON file store, identified by
 * TimelineKey. Reads load the whole list and filter it in memory. Writes go through the store's
 * Update, whose callback receives the stored list and returns a count. The methods do synchronous
 * work wrapped in completed tasks, and they do not consult the cancellation tokens.
 */
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Data;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// The timelines file of the data folder.
/// </summary>
public class TimelineService(JsonFileStore store, ILogger<TimelineService> logger) : ITimelineService
{
    private const string StoreName = "timelines";

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        // SingleOrDefault throws if two timelines share a key, so the remove-then-add in
        // SaveTimelineAsync has to keep keys unique.
        return (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(a => a.TimelineKey == timelineKey);
    }

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(store.Read<List<Timeline>>(StoreName).ToArray());
    }

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        store.Update<List<Timeline>, int>(StoreName, timelines =>
        {
            // Removing before adding makes the save an upsert: saving key "a" a second time leaves
            // one entry, holding the new values.
            timelines.RemoveAll(a => a.TimelineKey == timeline.TimelineKey);
            timelines.Add(timeline);
            return timelines.Count;
        });
        return Task.CompletedTask;
    }

    public Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId = null, CancellationToken cancellationToken = default)
    {
        // An unknown key removes nothing, and the deletion is still logged.
        store.Update<List<Timeline>, int>(StoreName, timelines => timelines.RemoveAll(a => a.TimelineKey == timelineKey));
        logger.LogInformation("Timeline {TimelineKey} deleted by {UserId}: {Reason}", timelineKey, deletedByUserId, reason);
        return Task.CompletedTask;
    }
}
