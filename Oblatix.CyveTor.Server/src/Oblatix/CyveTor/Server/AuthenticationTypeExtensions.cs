using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server;

public static class AuthenticationTypeExtensions
{
    /// <summary>
    /// The sign-in type of the server, setting authentication.type; CyveTor unless set.
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("authentication.type") ?? "CyveTor";
    }
}
