/*
 * Reads the licensing section of the global client settings and parses its license string. The
 * resulting code and label are then checked through the repository. GetLicense returns null when
 * no key parses or validation yields no terms.
 */
#nullable enable

using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;

class LicenseService(GlobalAppSettings globalAppSettings, IClientSettingsRepository clientSettingsRepository)
{
    public LicenseResult? GetLicense()
    {
        ClientSettingsLicensingDto? licensing = globalAppSettings
            .GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal().Licensing;
        DeploymentFileHelper.ufv(licensing);
        // A missing licensing section passes null, which Parse maps to null.
        var licenseKey = LicenseKey.Parse(licensing?.License);
        if (licenseKey is null)
            return null;

        // An Empty key returns the shared empty result without calling the repository.
        if (licenseKey.Kind == LicenseKind.Empty)
            return LicenseResult.Empty;

        var licenseTerms = clientSettingsRepository.Validate(licenseKey.Code, licenseKey.Label);
        if (licenseTerms is null)
            return null;
        return new LicenseResult(licenseKey, licenseTerms);

    }
}
