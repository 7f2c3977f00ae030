using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// One JSON file in the data folder, read afresh on every call. Calls for the same path take turns,
/// so an update never interleaves with another read or update of that file.
/// </summary>
public class JsonFile<T>(string dataDir, string fileName, Func<T>? createDefault = null) where T : new()
{
    private static readonly ConcurrentDictionary<string, object> Locks = new();

    private readonly string _path = Path.Combine(dataDir, fileName);

    public T Read()
    {
        lock (Locks.GetOrAdd(_path, _ => new object()))
            return Load();
    }

    /// <summary>
    /// Loads the file, lets <paramref name="change"/> change the loaded data and writes it back.
    /// </summary>
    public TResult Update<TResult>(Func<T, TResult> change)
    {
        lock (Locks.GetOrAdd(_path, _ => new object()))
        {
            var data = Load();
            var result = change(data);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonConvert.SerializeObject(data, Formatting.Indented));
            File.Move(_path + ".tmp", _path, true);
            return result;
        }
    }

    public void Update(Action<T> change) => Update(data => { change(data); return true; });

    private T Load() => File.Exists(_path)
        ? JsonConvert.DeserializeObject<T>(File.ReadAllText(_path)) ?? new T()
        : createDefault != null ? createDefault() : new T();
}
