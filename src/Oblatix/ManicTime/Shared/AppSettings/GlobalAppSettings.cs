using System.Reactive.Subjects;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The settings of every scope, kept in settings.json in the data folder. Snapshots are read-only
/// copies; an updater works on a copy of one scope until it is committed. Only one updater is open
/// at a time, and subscribers get a new snapshot after each commit.
/// </summary>
public class GlobalAppSettings : IDynamicSettingsSource, IObservable<IGlobalAppSettingsSnapshot>
{
    private readonly string _dataDir;
    private readonly JsonFile<Dictionary<string, JObject>> _file;
    private readonly SemaphoreSlim _updaterLock = new(1, 1);
    private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();
    private IReadOnlyDictionary<SettingsScope, DynamicSettings>? _loaded;

    public GlobalAppSettings(IOptions<ServerAppSettings> options, IHostEnvironment environment)
    {
        _dataDir = Path.GetFullPath(options.Value.DataDir, environment.ContentRootPath);
        _file = new(_dataDir, "settings.json");
    }

    public IReadOnlyDictionary<SettingsScope, DynamicSettings> Load() =>
        _file.Read().ToDictionary(a => SettingsScope.Parse(a.Key), a => new DynamicSettings(a.Value));

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshotForGlobalScope(null, true);

    /// <summary>
    /// Snapshot of the global scope. <paramref name="selectScopes"/> picks, from each source and its
    /// scopes, the scopes to merge (later ones win); without it the sources' own scopes are used.
    /// Without <paramref name="useLoaded"/> the file is read again instead of using what was last
    /// loaded.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(
        Func<(IDynamicSettingsSource, IReadOnlyDictionary<SettingsScope, DynamicSettings>)[], IReadOnlyDictionary<SettingsScope, DynamicSettings>[]>? selectScopes,
        bool useLoaded)
    {
        var scopes = useLoaded ? _loaded ??= Load() : _loaded = Load();
        var values = new JObject();
        foreach (var selected in selectScopes?.Invoke([(this, scopes)]) ?? [scopes])
        {
            if (selected.TryGetValue(SettingsScope.Global, out var global))
                values.Merge(global.Serialize(), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
        }

        return new GlobalAppSettingsSnapshot(new DynamicSettings(values), _dataDir);
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([SettingsScope.Global], null, cancellationToken);

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([SettingsScope.Global], null, cancellationToken);

    /// <summary>
    /// Updater of the one scope given, in this source (the only one, so null means it too).
    /// </summary>
    public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, IDynamicSettingsSource? source, CancellationToken cancellationToken)
    {
        var scope = scopes.Single();
        await _updaterLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new GlobalAppSettingsUpdater(this, scope, Load().GetValueOrDefault(scope) ?? new DynamicSettings(null), _dataDir);
    }

    public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _changes.Subscribe(observer);

    internal void Commit(SettingsScope scope, DynamicSettings settings)
    {
        _file.Update(scopes => scopes[scope.ToString()] = settings.Serialize());
        _loaded = Load();
        _changes.OnNext(GetSnapshot());
    }

    internal void ReleaseUpdater() => _updaterLock.Release();
}
