/*
 * Validates a license key and stores it in the global client settings. Keys of kind Login are
 * first checked against the client settings repository, and a key with no license terms is
 * rejected. The formatted key is then written as the "Licensing" entry of the global dynamic
 * settings through an updater, which is committed at the end. LicenseService and
 * LicenseSettingsUpdater are registered as single instances in an Autofac module, and
 * LabelProvider returns a text resource looked up by a numeric id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IClientSettingsRepository _clientSettingsRepository;

    public LicenseSettingsUpdater(GlobalAppSettings appSettings,
        IClientSettingsRepository clientSettingsRepository)
    {
        _appSettings = appSettings;
        _clientSettingsRepository = clientSettingsRepository;
    }

    public async Task UpdateLicenseAsync(
        LicenseKey request,
        CancellationToken cancellationToken = default)
    {
        // Only Login keys are validated; keys of any other kind go straight to being stored.
        if (request.Kind == LicenseKind.Login)
        {
            var licenseTerms = _clientSettingsRepository.Validate(request.Code, request.Label);

            if (licenseTerms == null)
            {
                // A null result from Validate means no license terms, and the exception is thrown
                // before the settings are opened.
                throw new InvalidOperationException("Cannot run on Free License.");
            }
        }

        var clientSettingsLicensing = new ClientSettingsLicensingDto
        {
            License = request.FormatKey()
        };

        // The DTO is passed to DeploymentFileHelper before the settings are opened; this same
        // object is later serialized under "Licensing".
        DeploymentFileHelper.ApplyLicensing(clientSettingsLicensing);

        // The using declaration disposes the updater when the method returns, including when an
        // exception is thrown before CommitAsync.
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = updater.GetClientSettings();
        // Only the Licensing entry of the global settings is replaced. The other client settings are
        // copied unchanged through the with expression.
        updater.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global).Update("Licensing", clientSettingsLicensing).Serialize(),
        });
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

public class ServiceRegistrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // SingleInstance gives every resolve within the container the same shared object.
        builder
            .RegisterType<LicenseService>()
            .SingleInstance();
        builder
            .RegisterType<LicenseSettingsUpdater>()
            .SingleInstance();
    }
}

internal class LabelProvider
{
    public string GetLabel()
    {
        return TextResources.LookupString(5872);
    }
}
