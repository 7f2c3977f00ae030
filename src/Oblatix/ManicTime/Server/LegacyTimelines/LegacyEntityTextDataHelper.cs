/*
 * Converts between legacy XML text data and key/value pairs. Reading turns each non-empty child of
 * the root element into a camel-cased key and its value. Writing builds a root element whose name
 * comes from a schema prefix, the entity type and "TextData", with one Pascal-cased child element
 * per value. Only schemas in the prefix map produce text data; for the others, writing returns
 * null.
 */
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// Membership in this map decides whether a schema produces text data at all, and the value
    /// becomes the start of the root element's name.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        [ChangeLogSchemas.Application.Type.Name] = "Application",
        [ChangeLogSchemas.Document.Type.Name] = "Document",
        [ChangeLogSchemas.ComputerUsage.Type.Name] = "ComputerUsage",
        [ChangeLogSchemas.Tag.Type.Name] = "Tag",
    };

    /// <summary>
    /// This is an iterator, so parsing runs only when the result is enumerated, and parse errors
    /// surface at that point. Null or empty input yields nothing.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string? textData)
    {
        // A leading U+FEFF byte-order mark is dropped so that parsing starts at the XML itself.
        if (!string.IsNullOrEmpty(textData) && textData[0] == 0xFEFF)
        {
            textData = textData.Substring(1);
        }

        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
        {
            yield break;
        }

        foreach (var element in root.Elements())
        {
            // `IsOvernightActivity` is dropped.
            if (!element.IsEmpty && element.Name.LocalName != "IsOvernightActivity")
            {
                // RelatedActivityId becomes an int when it parses, so
                // <RelatedActivityId>42</RelatedActivityId> gives ("relatedActivityId", 42). Every
                // other value stays a string.
                yield return new KeyValuePair<string, object?>(
                    element.Name.LocalName.ToCamelCase(),
                    element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var parsedRelatedActivityId)
                        ? parsedRelatedActivityId
                        : element.Value);
            }
        }
    }

    public static string? GetTextDataFromActivity(
        string schemaName,
        string entityTypeName,
        int? relactedActivityId,
        string? activityNotes,
        ExpandoObject? other)
        => GetTextData(schemaName, entityTypeName, relactedActivityId, activityNotes, other);

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other)
        => GetTextData(schemaName, entityTypeName, relactedActivityId: null, activityNotes: null, other);

    private static string? GetTextData(
        string schemaName,
        string entityTypeName,
        int? relactedActivityId,
        string? activityNotes,
        ExpandoObject? other)
    {
        // An empty ExpandoObject counts as no data.
        if ((other == null || !other.Any()) && relactedActivityId == null && activityNotes == null)
        {
            // There is no other data.
            return null;
        }

        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            // Schema does not store its data in text data.
            return null;
        }

        var attributes = (other ?? Enumerable.Empty<KeyValuePair<string, object?>>());
        if (relactedActivityId != null)
        {
            attributes = attributes.Append(new KeyValuePair<string, object?>("RelatedActivityId", relactedActivityId.Value));
        }

        if (activityNotes != null)
        {
            attributes = attributes.Append(new KeyValuePair<string, object?>("Notes", activityNotes));
        }

        // A null value produces an empty element such as <Color />. Reading skips empty elements,
        // so those keys are absent when the text data is read back.
        var elements = attributes
            .Select(a => new XElement(a.Key.ToPascalCase(), a.Value))
            .ToArray();

        if (!elements.Any())
        {
            return null;
        }

        // For example, the Tag schema with entity type "Group" gives <TagGroupTextData>. Disabling
        // formatting keeps the output on one line.
        return new XElement(GetTextDataRootName(schemaName, entityTypeName), elements)
            .ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Throws for schemas not in the map. GetTextData checks membership before it gets here.
    /// </summary>
    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
        {
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        }

        return prefix + entityTypeName + "TextData";
    }
}
