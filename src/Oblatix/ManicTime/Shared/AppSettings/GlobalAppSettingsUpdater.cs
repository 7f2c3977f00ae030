/*
 * Holds a private copy of one scope's settings that reads and writes touch alone. CommitAsync
 * hands that copy to the owning GlobalAppSettings, and Dispose tells the owner the updater is
 * released.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Changes the settings of one scope. Nothing is stored until CommitAsync; disposing the updater
/// without it discards the changes.
/// </summary>
public class GlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    private readonly GlobalAppSettings _owner;
    private readonly SettingsScope _scope;
    private readonly DynamicSettings _settings;
    private readonly string _dataDir;
    private bool _disposed;

    internal GlobalAppSettingsUpdater(GlobalAppSettings owner, SettingsScope scope, DynamicSettings settings, string dataDir)
    {
        _owner = owner;
        _scope = scope;
        _settings = settings;
        _dataDir = dataDir;
    }

    public T? Get<T>(string key) => _settings.Get<T>(key);

    public string DataDir() => _dataDir;

    /// <summary>
    /// Changes only the local copy; nothing is seen elsewhere before CommitAsync.
    /// </summary>
    public void Set(string key, object? value) => _settings.Update(key, value);

    public void Delete(string key) => _settings.Delete(key);

    public IEnumerable<string> GetAllRootKeys() => _settings.Keys;

    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _owner.Commit(_scope, _settings);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls release the owner only once, and makes a later
        // CommitAsync throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _owner.ReleaseUpdater();
    }
}
