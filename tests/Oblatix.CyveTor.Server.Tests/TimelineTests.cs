/*
 * Exercises the timeline merge endpoint and the timeline error message helper against one shared
 * test server. Before each test the timelines data is rewritten with three entries: two owned by
 * user 1, one of them marked as the server home, and one owned by user 2 with no tags. The merge
 * tests call the endpoint over HTTP, then read the outcome back through ITimelineService resolved
 * from the same server.
 */
using System.Net;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Tests;

public class TimelineTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;

    public TimelineTests(ServerFactory server)
    {
        _server = server;
        // Runs before every test, because xUnit builds a new instance per test while the
        // ServerFactory is shared across the class; only 'server' has a home value.
        _server.WriteDataFile("timelines", """
            [{"timelineKey": "laptop", "ownerId": 1, "schemaName": "CyveTor/Tags", "deviceDisplayName": "Laptop",
              "tags": [{"tagId": 11, "name": "Meeting"}, {"tagId": 12, "name": "Review"}]},
             {"timelineKey": "server", "ownerId": 1, "schemaName": "CyveTor/Tags", "home": "server",
              "tags": [{"tagId": 1, "name": "Support"}]},
             {"timelineKey": "orphan", "ownerId": 2, "schemaName": "CyveTor/Tags", "tags": []}]
            """);
    }

    /// <summary>
    /// Only the source key is sent, in the query string and with no body, so the server has to pick
    /// the target itself.
    /// </summary>
    private Task<HttpResponseMessage> MergeAsync(HttpClient client, string key) =>
        client.PostAsync("/ui-api/my-timelines/merge?sourceTimelineKey=" + key, null);

    [Fact]
    public async Task Merge_MovesTheTagsIntoTheServerTagTimeline_AndDeletesTheSource()
    {
        // Merging 'laptop' (tags 11 and 12) should leave 'server' holding 1, 11 and 12 and remove
        // 'laptop'.
        var response = await MergeAsync(_server.CreateAdminClient(), "laptop");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var timelines = await _server.Resolve<ITimelineService>().GetTimelinesAsync(CancellationToken.None);
        // Keys are sorted before comparing, but the tag ids on the next line are compared in the
        // order returned.
        Assert.Equal(["orphan", "server"], timelines.Select(a => a.TimelineKey).Order());
        Assert.Equal([1, 11, 12], timelines.Single(a => a.TimelineKey == "server").Tags.Select(a => a.TagId));
    }

    [Fact]
    public async Task Merge_ChecksPermissionThenTimelineThenTarget()
    {
        await _server.CreateUserAsync("viewer@example.com", "viewer-secret");
        var admin = _server.CreateAdminClient();

        // A 403 for an unknown key shows that permission is checked before the timeline is looked
        // up.
        var forbidden = await MergeAsync(_server.CreateClient("viewer@example.com", "viewer-secret"), "unknown");
        var unknown = await MergeAsync(admin, "unknown");
        // 'orphan' exists, but its owner, user 2, has no server home timeline, so the message
        // names user 2; merging 'server' would target itself.
        var noTarget = await MergeAsync(admin, "orphan");
        var same = await MergeAsync(admin, "server");

        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal((HttpStatusCode.BadRequest, "Server tag timeline for user 2 not found!"), (noTarget.StatusCode, await noTarget.Content.ReadAsStringAsync()));
        Assert.Equal((HttpStatusCode.BadRequest, "Cannot merge same timeline!"), (same.StatusCode, await same.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task ErrorHelper_NamesOwnerDeviceAndSchemaOfAKnownTimeline()
    {
        var errorHelper = _server.Resolve<ErrorHelper>();
        var error = new InvalidOperationException("boom");

        // A known key adds owner, device display name and schema name; an unknown key gives only
        // the key, and StartsWith leaves anything after the exception text unchecked.
        var known = await errorHelper.CreateTimelineErrorMessageAsync(error, "laptop", CancellationToken.None);
        var unknown = await errorHelper.CreateTimelineErrorMessageAsync(error, "missing", CancellationToken.None);

        Assert.StartsWith($"Error on timeline laptop, {ServerFactory.Admin}, Laptop, CyveTor/Tags. System.InvalidOperationException: boom", known);
        Assert.StartsWith("Error on timeline missing. System.InvalidOperationException: boom", unknown);
    }
}
