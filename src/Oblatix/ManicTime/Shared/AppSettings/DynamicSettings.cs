using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The settings of one scope as a JSON object. Keys are read as JSON paths, so
/// "automaticCategoryAssignment.apiKey" reads the apiKey of the automaticCategoryAssignment entry;
/// Update and Delete work on root keys.
/// </summary>
public class DynamicSettings(JObject? values)
{
    private readonly JObject _values = (JObject?)values?.DeepClone() ?? new JObject();

    public IEnumerable<string> Keys => _values.Properties().Select(a => a.Name).ToArray();

    public T? Get<T>(string key)
    {
        var token = _values.SelectToken(key);
        return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
    }

    public DynamicSettings Update(string key, object? value)
    {
        _values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public void Delete(string key) => _values.Remove(key);

    public JObject Serialize() => (JObject)_values.DeepClone();
}

/// <summary>
/// A place settings are kept in, with the settings of each scope it holds.
/// </summary>
public interface IDynamicSettingsSource
{
    IReadOnlyDictionary<SettingsScope, DynamicSettings> Load();
}
