/*
 * Posts named UI requests through ServerFactory.PostRequestAsync and checks the answer body, the
 * refusal of bad credentials, and the status and text for unknown users and unknown request names.
 * Before each test the teams data is rewritten so that user 1 belongs to Support and Design but
 * not Sales.
 */
using System.Net;
using System.Text.Json;

namespace Oblatix.CyveTor.Server.Tests;

public class UiRequestTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;

    public UiRequestTests(ServerFactory server)
    {
        _server = server;
        // Sales has no members, so it must not appear in user 1's answer.
        _server.WriteDataFile("teams", """
            [{"teamId": 1, "name": "Support", "members": [{"userId": 1}]},
             {"teamId": 2, "name": "Design", "members": [{"userId": 1}]},
             {"teamId": 3, "name": "Sales", "members": []}]
            """);
    }

    [Fact]
    public async Task GetUserTeamsRequest_AnswersTheTeamsOfTheUser()
    {
        var response = await ServerFactory.PostRequestAsync(_server.CreateAdminClient(), "GetUserTeamsRequest", new { userId = 1 });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // The data lists Support first, but the answer is expected in name order, Design then
        // Support.
        Assert.Equal(["Design", "Support"], body.GetProperty("teams").EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        // This team data sets no primary team, so the answer carries an explicit JSON null rather
        // than omitting the property.
        Assert.Equal(JsonValueKind.Null, body.GetProperty("primaryTeamId").ValueKind);
    }

    [Fact]
    public async Task GetUserTeamsRequest_WithoutValidCredentials_Answers401()
    {
        var anonymous = await ServerFactory.PostRequestAsync(_server.CreateClient(), "GetUserTeamsRequest", new { userId = 1 });
        // A known user with a wrong password gets the same 401 as a client with no credentials.
        var wrongPassword = await ServerFactory.PostRequestAsync(_server.CreateClient(ServerFactory.Admin, "wrong"), "GetUserTeamsRequest", new { userId = 1 });

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
    }

    [Fact]
    public async Task UnknownUserAndUnknownRequest_AreRefused()
    {
        var unknownUser = await ServerFactory.PostRequestAsync(_server.CreateAdminClient(), "GetUserTeamsRequest", new { userId = 999 });
        var unknownRequest = await ServerFactory.PostRequestAsync(_server.CreateAdminClient(), "NoSuchRequest", new { });

        // An unknown user id is a 400 carrying the message as plain text, while an unknown request
        // name is a 404.
        Assert.Equal(HttpStatusCode.BadRequest, unknownUser.StatusCode);
        Assert.Equal("User with ID 999 not found.", await unknownUser.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, unknownRequest.StatusCode);
        Assert.Equal("Request 'NoSuchRequest' not found", await unknownRequest.Content.ReadAsStringAsync());
    }
}
