namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A read-only copy of the settings as they were when it was taken.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    T? Get<T>(string key);

    /// <summary>
    /// Full path of the data folder.
    /// </summary>
    string DataDir();
}

internal class GlobalAppSettingsSnapshot(DynamicSettings settings, string dataDir) : IGlobalAppSettingsSnapshot
{
    public T? Get<T>(string key) => settings.Get<T>(key);

    public string DataDir() => dataDir;
}
