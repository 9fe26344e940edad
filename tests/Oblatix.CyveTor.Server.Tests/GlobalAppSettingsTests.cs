using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Tests;

public class GlobalAppSettingsTests : IClassFixture<ServerFactory>
{
    private readonly GlobalAppSettings _settings;

    public GlobalAppSettingsTests(ServerFactory server)
    {
        _settings = server.Resolve<GlobalAppSettings>();
    }

    [Fact]
    public async Task Updater_StoresNothingBeforeCommit()
    {
        using (var updater = await _settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.Update("authentication.type", "Windows");
            Assert.Equal("Windows", updater.AuthenticationType());
        }

        Assert.Equal("CyveTor", _settings.GetSnapshot().AuthenticationType());

        using (var updater = await _settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.Update("authentication.type", "Windows");
            await updater.CommitAsync(CancellationToken.None);
        }

        Assert.Equal("Windows", _settings.GetSnapshot().AuthenticationType());
    }
}
