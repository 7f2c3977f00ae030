namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Scope of a set of settings: the global scope, or for example the scope of one user.
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", "");

    public override string ToString() => Id == "" ? Type : Type + "/" + Id;

    public static SettingsScope Parse(string text)
    {
        var parts = text.Split('/', 2);
        return new(parts[0], parts.Length > 1 ? parts[1] : "");
    }
}
