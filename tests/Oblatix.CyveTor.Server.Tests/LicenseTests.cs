using System.Net;
using System.Text;
using System.Text.Json;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Tests;

public class LicenseTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;

    public LicenseTests(ServerFactory server)
    {
        _server = server;
    }

    private static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    [Fact]
    public async Task Get_WithNoLicense_AnswersNothing()
    {
        var response = await _server.CreateAdminClient().GetAsync("/ui-api/license");

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public async Task UserWithoutEditSettings_GetsNothingAndCannotSave()
    {
        await _server.CreateUserAsync("clerk@example.com", "clerk-secret");
        var client = _server.CreateClient("clerk@example.com", "clerk-secret");

        var get = await client.GetAsync("/ui-api/license");
        var check = await client.GetAsync("/ui-api/license/check?licenseName=a&licenseKey=b");
        var post = await client.PostAsync("/ui-api/license", Json(new { licenseType = "trial" }));

        Assert.Equal(HttpStatusCode.NoContent, get.StatusCode);
        Assert.Equal("""{"errorMessage":null,"freeUpgradeExpirationDate":null,"quantity":null}""", await check.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, post.StatusCode);
    }

    [Fact]
    public async Task Post_OtherTypeOrTrial_LeavesNoLicence()
    {
        var client = _server.CreateAdminClient();

        var other = await client.PostAsync("/ui-api/license", Json(new { licenseType = "other" }));
        var trial = await client.PostAsync("/ui-api/license", Json(new { licenseType = "trial" }));

        Assert.Equal(HttpStatusCode.OK, other.StatusCode);
        Assert.Equal(HttpStatusCode.OK, trial.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task PostLicense_StopsAtTheHiddenTable_AndStoresNothing()
    {
        var client = _server.CreateAdminClient();

        var check = await client.GetAsync("/ui-api/license/check?licenseName=name&licenseKey=key");
        var post = await client.PostAsync("/ui-api/license", Json(new { licenseType = "license", licenseName = "name", licenseKey = "key" }));

        Assert.Equal(HttpStatusCode.InternalServerError, check.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, post.StatusCode);
        Assert.Null(_server.Resolve<GlobalAppSettings>().GetSnapshot().GetClientSettings().DeserializeGlobal().Licensing?.License);
    }

    [Fact]
    public void LicenseKey_ParsesBlankAsNoneAndTrimsItsParts()
    {
        Assert.Null(LicenseKey.Parse(null));
        Assert.Null(LicenseKey.Parse(" \t"));

        var key = LicenseKey.Create("  name ", " key\n");

        Assert.Equal(("name", "key"), (key.Code, key.Label));
        Assert.Equal(LicenseKind.Login, key.Kind);
    }

    [Fact]
    public void HexDecoder_ReadsTheAlphabetInAnyCase_AndRefusesOtherCharacters()
    {
        Assert.Equal(new byte[] { 0, 25, 26, 31 }, HexDecoder.Decode("aZ27"));
        Assert.Throws<ArgumentException>(() => HexDecoder.Decode("A1"));
        Assert.Null(HexDecoder.Decode(null));
    }
}
