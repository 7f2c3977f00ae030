/*
 * Checks a license key, then writes its formatted form into the global client settings through a
 * scoped updater that is committed at the end. The Autofac module registers the updater and a
 * license status provider as single instances.
 */
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseDataProvider _licenseDataProvider;

    public LicenseSettingsUpdater(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider)
    {
        _globalAppSettings = globalAppSettings;
        _licenseDataProvider = licenseDataProvider;
    }

    public async Task UpdateLicenseAsync(LicenseKey request, CancellationToken cancellationToken = default)
    {
        // Only keys of kind LicenseKey are checked against the license data. Keys of any other
        // kind are stored without a lookup.
        if (request.Kind == LicenseKeyKind.LicenseKey)
        {
            var filter = _licenseDataProvider.GetLicenseData(request.First, request.Second);
            if (filter == null)
            {
                throw new InvalidOperationException(ResourceStrings.ywo(22038));
            }
        }

        ClientSettingsLicensingDto licensingDto = new ClientSettingsLicensingDto();
        licensingDto.License = request.Format();
        DeploymentFileHelper.AssertNotNull(licensingDto);

        // Nothing is saved until CommitAsync below runs. The updater is disposed when the method
        // exits, including when an exception is thrown.
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = updater.GetClientSettings();

        // The with expression copies the other client settings and replaces only Global. Global is
        // rebuilt from its current value, with the License entry set to the new DTO.
        updater.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global)
                .Update(nameof(ClientSettingsLicensingDto.License), licensingDto)
                .Serialize()
        });
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

public class ServiceRegistrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseStatusProvider>().SingleInstance();
        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
    }
}
