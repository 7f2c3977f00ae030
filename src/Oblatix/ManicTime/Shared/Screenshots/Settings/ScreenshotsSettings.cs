using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Screenshot settings: a null Dir means the default folder, a null KeepDays keeps them forever.
/// </summary>
public class ScreenshotsSettings(bool enabled, string? dir, long? free, int? keepDays, bool includeMonitors)
{
    public bool Enabled { get; } = enabled;

    public string? Dir { get; } = dir;

    /// <summary>
    /// Free disk space to keep, if any.
    /// </summary>
    public long? Free { get; } = free;

    public int? KeepDays { get; } = keepDays;

    public bool IncludeMonitors { get; } = includeMonitors;
}

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>(Key) ?? new(enabled: false, dir: null, free: null, keepDays: null, includeMonitors: true);

    public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater updater, ScreenshotsSettings screenshotsSettings) =>
        updater.Set(Key, screenshotsSettings);

    /// <summary>
    /// Changes only the enabled flag; the other screenshot settings stay.
    /// </summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater updater, bool enabled)
    {
        var current = updater.GetScreenshotsSettings();
        updater.SetScreenshotsSettings(new(enabled, current.Dir, current.Free, current.KeepDays, current.IncludeMonitors));
    }
}
