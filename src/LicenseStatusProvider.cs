/*
 * Resolves the current license status from the global client settings. The stored license text is
 * parsed; team licenses return a fixed result, while other keys are looked up by their two parts
 * in the license data provider. Each missing step yields null rather than a status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server;

class LicenseStatusProvider
{
    private readonly GlobalAppSettings _localGlobalAppSettings;
    private readonly LicenseDataProvider _licenseDataProvider;

    public LicenseStatusProvider(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider)
    {
        _localGlobalAppSettings = globalAppSettings;
        _licenseDataProvider = licenseDataProvider;
    }

    public LicenseInfo? GetStatus()
    {
        var serverInfo = GlobalAppSettingsExtensions.GetClientSettings(_localGlobalAppSettings.GetSnapshotForGlobalScope((Func<(IDynamicSettingsSource, IReadOnlyDictionary<SettingsScope, DynamicSettings>)[], IReadOnlyDictionary<SettingsScope, DynamicSettings>[]>?)null, false)).DeserializeGlobal();
        var licensing = serverInfo?.Licensing;
        DeploymentFileHelper.AssertNotNull(licensing);
        // Whatever the assertion above does, a missing licensing section ends here with null.
        if (licensing == null)
        {
            return null;
        }

        var licenseKey = LicenseKey.Parse(licensing.License);
        if (licenseKey == null)
            return null;
        if (licenseKey.Kind == LicenseKeyKind.Team)
            return LicenseInfo.Team;

        // A null state from the provider also yields no status.
        var state = _licenseDataProvider.GetLicenseData(licenseKey.First, licenseKey.Second);
        if (state == null)
            return null;
        return new(licenseKey, state);
    }
}
