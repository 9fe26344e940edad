using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.AppSettings;

public static class SettingsScopesFactory
{
    /// <summary>
    /// The scopes that a user's snapshots read: global, then the user's own.
    /// </summary>
    public static SettingsScope[] Create(int userId)
    {
        return [SettingsScope.Global, new SettingsScope("User", userId.ToString())];
    }
}
