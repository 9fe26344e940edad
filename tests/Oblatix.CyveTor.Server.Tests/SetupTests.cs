using System.Net;
using System.Text.Json;
using System.Xml.Linq;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Tests;

public class SetupTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;
    private readonly HttpClient _admin;

    public SetupTests(ServerFactory server)
    {
        _server = server;
        _admin = server.CreateAdminClient();
    }

    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(a => new KeyValuePair<string, string>(a.Key, a.Value)));

    private async Task SetAuthenticationTypeAsync(string type)
    {
        using var updater = await _server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.Update("authentication.type", type);
        await updater.CommitAsync(CancellationToken.None);
    }

    [Fact]
    public async Task TrackerFile_IsStoredAndDownloadedWithTheUsersAccessToken()
    {
        await _server.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("CyveTor", "tracker@example.com", "tracker@example.com", "Tracker", token: "token-1"), CancellationToken.None);

        var response = await _admin.PostAsync("/ui-api/setup", Form(("serverUrl", " https://cyvetor.example.com "),
            ("dataFolderOption", "custom"), ("dataFolder", @"D:\Data"), ("clientUsername", "Tracker@example.com")));

        Assert.Equal("attachment; filename=CyveTorTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal("""{"paths":{"dataDir":"D:\\Data"},"server":{"url":"https://cyvetor.example.com","username":"Tracker@example.com","accessToken":"token-1"},"_override":"forbid"}""",
            JsonSerializer.Serialize(JsonDocument.Parse(await response.Content.ReadAsStringAsync())));
        var stored = JsonDocument.Parse(await _admin.GetStringAsync("/ui-api/setup")).RootElement;
        Assert.Equal("token-1", stored.GetProperty("server").GetProperty("accessToken").GetString());
    }

    [Fact]
    public async Task TrackerFile_KeepsTheStoredClientPasswordUnlessReplaced_AndNeverShowsIt()
    {
        await SetAuthenticationTypeAsync("Windows");
        try
        {
            await _admin.PostAsync("/ui-api/setup", Form(("serverUrl", "https://s"), ("clientUsername", @"DOM\bob"), ("clientPassword", "first"), ("updateClientPassword", "true")));
            await _admin.PostAsync("/ui-api/setup", Form(("serverUrl", "https://s"), ("clientUsername", @"DOM\bob"), ("clientPassword", "ignored")));

            Assert.Equal("first", _server.Resolve<GlobalAppSettings>().GetSnapshot().Get<JsonElement>("deploymentContent").GetProperty("server").GetProperty("password").GetString());
            var shown = JsonDocument.Parse(await _admin.GetStringAsync("/ui-api/setup")).RootElement;
            Assert.Equal(JsonValueKind.Null, shown.GetProperty("server").GetProperty("password").ValueKind);
            Assert.Equal("\"Invalid\"", await _admin.GetStringAsync("/ui-api/setup/checkUser?clientUsername=DOM%5Cbob"));
        }
        finally
        {
            await SetAuthenticationTypeAsync("CyveTor");
        }
    }

    [Fact]
    public async Task CheckUser_FindsCyveTorUsersInAnyCase_AndRefusesLockedOnes()
    {
        var users = _server.Resolve<IUserDatabase>();
        await users.SaveAsync(ServerUser.CreateNew("CyveTor", "locked@example.com", "locked@example.com", "Locked", lockSecret: "secret"), CancellationToken.None);

        async Task<string?> CheckAsync(string name) =>
            JsonSerializer.Deserialize<string>(await _admin.GetStringAsync("/ui-api/setup/checkUser?clientUsername=" + name));

        Assert.Equal("Valid", await CheckAsync("ADMIN@Example.com"));
        Assert.Equal("Invalid", await CheckAsync("nobody@example.com"));
        Assert.Equal("Invalid", await CheckAsync(""));
        Assert.Equal("Forbidden", await CheckAsync("locked@example.com"));
    }

    [Fact]
    public async Task LegacySettings_AreDownloadedAsXmlAndStored_KeepingPasswordsUnlessTicked()
    {
        (string, string)[] fields =
        [
            ("serverUrl", "https://cyvetor.example.com"), ("publishTagTimeline", "true"), ("publishDocumentsTimeline", "true"),
            ("trackingScheduleEnabled", "true"), ("trackingScheduleWeekdays", "1"), ("trackingScheduleWeekdays", "5"),
            ("trackingScheduleFrom", "8:00"), ("trackingScheduleTo", "17:30"), ("applicationTracking", "only"),
            ("applicationsList", "word.exe\r\n\r\n excel.exe \n"), ("webSiteTracking", "except"), ("webSitesList", "news.com"),
            ("licenseType", "trial"), ("loadTagsFromServerOption", "approved"), ("logOnAs", "custom"), ("clientUsername", @"DOM\bob"),
            ("clientPassword", "client-1"), ("password", "db-1")
        ];
        await _admin.PostAsync("/ui-api/setup-obsolete", Form(("licenseType", "trial")));
        var serverAdded = await _admin.PostAsync("/ui-api/setup-obsolete", Form(("serverUrl", "https://s"), ("loadTagsFromServerOption", "skip"), ("logOnAs", "custom"), ("clientUsername", @"DOM\bob")));
        Assert.Equal(HttpStatusCode.OK, serverAdded.StatusCode);
        await _admin.PostAsync("/ui-api/setup-obsolete", Form([.. fields, ("updateClientPassword", "true"), ("updatePassword", "true")]));

        var response = await _admin.PostAsync("/ui-api/setup-obsolete", Form([.. fields.Where(a => a.Item1 is not ("clientPassword" or "password")), ("clientPassword", "client-2"), ("password", "db-2")]));

        Assert.Equal("attachment; filename=CyveTorSettings.xml", response.Content.Headers.ContentDisposition!.ToString());
        var xml = XDocument.Parse(await response.Content.ReadAsStringAsync()).Root!;
        Assert.Equal("https://cyvetor.example.com", xml.Element("Server")!.Element("Url")!.Value);
        Assert.Equal(["server|CyveTor/Tags", "|CyveTor/Documents"], xml.Descendants("SettingsServerTimelineDto").Select(a => a.Element("Home")?.Value + "|" + a.Element("SchemaName")!.Value));
        Assert.Equal(["1 08:00-17:30", "5 08:00-17:30"], xml.Descendants("Day").Select(a => a.Element("DayOfWeek")!.Value + " " + a.Descendants("From").Single().Value + "-" + a.Descendants("To").Single().Value));
        Assert.Equal(["word.exe", "excel.exe"], xml.Descendants("ProcessWhitelist").Elements().Select(a => a.Value));
        Assert.Equal(["news.com"], xml.Descendants("WebsiteBlacklist").Elements().Select(a => a.Value));
        Assert.Empty(xml.Descendants("ProcessBlacklist"));
        Assert.Equal("trial", xml.Element("Licensing")!.Element("License")!.Value);
        Assert.Equal(("client-1", "db-1"), (xml.Element("Server")!.Element("Password")!.Value, xml.Element("Database")!.Element("Password")!.Value));

        var shown = JsonDocument.Parse(await _admin.GetStringAsync("/ui-api/setup-obsolete")).RootElement;
        Assert.Equal("forbid", shown.GetProperty("override").GetString());
        Assert.Equal("Approved", shown.GetProperty("server").GetProperty("approveTagsType").GetString());
        Assert.Equal(JsonValueKind.Null, shown.GetProperty("server").GetProperty("password").ValueKind);
    }

    [Fact]
    public async Task UserWithoutCreateSetup_IsRefused()
    {
        await _server.CreateUserAsync("staff@example.com", "staff-secret");
        var client = _server.CreateClient("staff@example.com", "staff-secret");

        var responses = await Task.WhenAll(client.GetAsync("/ui-api/setup"), client.GetAsync("/ui-api/setup/checkUser?clientUsername=x"),
            client.PostAsync("/ui-api/setup", Form(("serverUrl", "https://s"))), client.GetAsync("/ui-api/setup-obsolete"),
            client.PostAsync("/ui-api/setup-obsolete", Form(("serverUrl", "https://s"))), client.GetAsync("/ui-api/setup-obsolete/checkUser?clientUsername=x"));

        Assert.All(responses, a => Assert.Equal(HttpStatusCode.Forbidden, a.StatusCode));
    }
}
