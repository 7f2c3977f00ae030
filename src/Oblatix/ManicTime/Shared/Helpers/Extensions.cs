/*
 * Small helpers for case-insensitive comparison, first-letter case changes, removing items from a
 * list and serializing to JSON.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// Ordinal comparison; a null other gives false.
    /// </summary>
    public static bool EqualsIgnoringCase(this string text, string? other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "RelatedActivityId" gives "relatedActivityId".
    /// </summary>
    public static string ToCamelCase(this string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

    /// <summary>
    /// "relatedActivityId" gives "RelatedActivityId".
    /// </summary>
    public static string ToPascalCase(this string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}

public static class CollectionExtensions
{
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        // ToArray first lets items be the list itself; each item removes one equal entry, so
        // [a,a,b] minus [a] leaves [a,b].
        foreach (var item in items.ToArray())
            list.Remove(item);
    }
}

public static class JsonExtensions
{
    public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);
}
