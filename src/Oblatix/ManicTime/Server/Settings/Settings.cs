using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}

/// <summary>
/// Custom work time for the listed users; its other values are kept as they are.
/// </summary>
public class CustomWorkTime
{
    public int[]? Users { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? Values { get; set; }
}

public static class WorkTimeSettingsExtensions
{
    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTime>>("customWorkTime") ?? [];

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTime) =>
        updater.Set("customWorkTime", customWorkTime);
}
