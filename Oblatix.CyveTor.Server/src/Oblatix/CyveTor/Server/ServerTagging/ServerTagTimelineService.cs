/*
 * ServerTagTimelineService finds a user's server tag timeline among all timelines.
 * TagImportService merges another timeline's tags into a target and saves it, only adding tags and
 * never dropping or replacing one already on the target.
 */
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.ServerTagging;

/// <summary>
/// A user's server tag timeline: its tag timeline kept on the server (home "server").
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        // All timelines are loaded and filtered in memory. If several match, the first in the
        // service's order wins; if none match, the result is null.
        return (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(a => a.OwnerId == ownerId && a.Home == Timeline.ServerHome && a.SchemaName == ChangeLogSchemas.Tag.Type.Name);
    }
}

public class TagImportService(TimelineService timelineService)
{
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        // Only MergePreserveIds is supported; any other mode throws before anything is read.
        if (mode != TagMode.MergePreserveIds)
            throw new ArgumentOutOfRangeException(nameof(mode), mode, null);

        // The target is read again so that tags saved since the caller loaded it survive; if it is
        // not found, the passed copy is used.
        var current = await timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false) ?? target;
        // Example: current tags 1 and 2 with source tags 2 and 3 give 1, 2, 3, with tag 2 kept
        // from the target.
        var tags = current.Tags.Concat(source.Tags.Where(a => current.Tags.All(t => t.TagId != a.TagId))).ToArray();
        await timelineService.SaveTimelineAsync(current with { Tags = tags }, cancellationToken).ConfigureAwait(false);
    }
}
