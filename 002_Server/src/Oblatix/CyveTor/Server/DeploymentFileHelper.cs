using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Prepares deployment and licensing settings on their way into and out of the stored settings.
/// </summary>
public static class DeploymentFileHelper
{
    /// <summary>
    /// The licence is stored encrypted, as the server's other secrets.
    /// </summary>
    public static void ApplyLicensing(ClientSettingsLicensingDto licensing)
    {
        if (licensing.License != null)
            licensing.License = TripleDesCipher.Encrypt(licensing.License);
    }

    /// <summary>
    /// Reads back the licence that ApplyLicensing stored.
    /// </summary>
    public static void ufv(ClientSettingsLicensingDto? licensing)
    {
        if (licensing?.License != null)
            licensing.License = TripleDesCipher.Decrypt(licensing.License);
    }
}
