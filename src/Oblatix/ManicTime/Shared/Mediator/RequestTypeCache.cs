using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The UI request types of this assembly, found by type name.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = typeof(RequestTypeCache).Assembly.GetTypes()
        .Where(a => a.GetCustomAttribute<UiRequestAttribute>(false) != null)
        .ToDictionary(a => a.Name);

    public Type? GetType(string requestName) => _types.GetValueOrDefault(requestName);
}
