/*
 * Moves a user's timeline into that same user's server tag timeline. After checking EditTimelines,
 * it loads the source, finds the server tag timeline of the source's owner, imports the source's
 * tags with ids preserved, and then deletes the source. The import and the delete each run under
 * their own update lock on the timeline they touch, each requested with a ten-second timeout, so
 * neither lock is held during the other step. A small Autofac module registers the service per
 * lifetime scope.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(
            ITimelineService timelineService,
            ServerTagTimelineService serverTagTimelineService,
            TagImportService tagImportService,
            TimelineLockService timelineLockService,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey,
            CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);

            if (sourceTimeline == null)
                throw new NotFoundException("Timeline " + sourceTimelineKey + " not found!");

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);

            if (serverTagTimeline == null)
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

            // Merging the server tag timeline into itself is refused, because the import would
            // read and write the same timeline and the delete would then remove it.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
                throw new OperationValidationException("Cannot merge same timeline!");

            // Import comes before delete so the source's content is copied while it still exists;
            // if the import throws, the delete is never reached and the source stays in place.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey,
                TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.MergePreserveIds, cancellationToken).ConfigureAwait(false);
            }

            // The target's lock is released before this lock on the source is requested.
            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey,
                TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public class MyTimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // One instance per lifetime scope, so resolutions within the same scope share it.
            builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
        }
    }
}
