/*
 * Represents a license as either a team marker or a two-part key, converting between it and text
 * of the form "team" or "first/second".
 */
using System;
using System.Text.Json.Serialization;

record LicenseKey(LicenseKeyKind Kind, string? First, string? Second)
{
    public static readonly LicenseKey Empty = new(LicenseKeyKind.Team, null, null);

    /// <summary>
    /// Both parts are trimmed on construction, so " a / b " parses to "a" and "b".
    /// </summary>
    public string? First { get; } = First?.Trim();

    public string? Second { get; } = Second?.Trim();

    public static LicenseKey Create(string? first, string? second)
    {
        return new(LicenseKeyKind.LicenseKey, first, second);
    }

    public string Format()
    {
        if (Kind == LicenseKeyKind.Team)
            return "team";
        if (Kind == LicenseKeyKind.LicenseKey && !string.IsNullOrEmpty(First) && !string.IsNullOrEmpty(Second))
            return First + "/" + Second;
        return string.Empty;
    }

    public static LicenseKey? Parse(string? licenseKeyText)
    {
        if (string.IsNullOrWhiteSpace(licenseKeyText))
            return null;
        else if (licenseKeyText == "team")
            return new(LicenseKeyKind.Team, null, null);
        // Only the first two segments are kept, so "a/b/c" yields First "a" and Second "b".
        var parts = licenseKeyText.Split("/");
        if (parts.Length < 2)
            return null;
        return new(LicenseKeyKind.LicenseKey, parts[0], parts[1]);
    }
}
