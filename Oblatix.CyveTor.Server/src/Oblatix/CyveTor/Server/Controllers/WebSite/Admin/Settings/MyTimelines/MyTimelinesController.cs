/*
 * Exposes one POST endpoint, ui-api/my-timelines/merge, to signed-in users. It hands the timeline
 * key and the request's cancellation token straight to MyTimelinesControllerService, which does
 * all the work.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    [Route("ui-api/my-timelines")]
    public class MyTimelinesController : Controller
    {
        private readonly MyTimelinesControllerService _myTimelinesControllerService;

        public MyTimelinesController(MyTimelinesControllerService myTimelinesControllerService)
        {
            _myTimelinesControllerService = myTimelinesControllerService;
        }

        /// <summary>
        /// Moves the tags of a timeline into its owner's server tag timeline and deletes it.
        /// </summary>
        [Authorize]
        [HttpPost("merge")]
        public Task Merge(string sourceTimelineKey, CancellationToken cancellationToken)
        {
            // The service's task is returned as is; with no result value, success answers with an
            // empty body.
            return _myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(sourceTimelineKey, cancellationToken);
        }
    }
}
