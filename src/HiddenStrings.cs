using System.Globalization;

/// <summary>
/// Stand-in for the obfuscator's string table, which this repository lacks. It returns a
/// placeholder made from the id alone ("_" and its digits), never the real string.
/// </summary>
internal static class ResourceStrings
{
    public static string ywo(int id) => "_" + id.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Stand-in for the obfuscator's constant table, which this repository lacks. It returns the id
/// itself, never the real constant.
/// </summary>
internal static class StateConstants
{
    public static int ywu(int id) => id;
}
