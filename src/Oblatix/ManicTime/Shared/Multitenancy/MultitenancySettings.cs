/*
 * Reports whether multitenancy is on, as read from the global settings.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

/// <summary>
/// Multitenancy is a global setting.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    /// <summary>
    /// Takes a new snapshot on every read, so the value is never cached here.
    /// </summary>
    public bool Enabled => globalAppSettings.GetSnapshot().MultitenancyEnabled();
}
