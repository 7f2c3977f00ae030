namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Options bound from appsettings.json.
/// </summary>
public class ServerAppSettings
{
    /// <summary>
    /// Data folder, relative to the content root unless absolute.
    /// </summary>
    public string DataDir { get; set; } = "Data";

    /// <summary>
    /// Password given to the first user, created by the first sign-in.
    /// </summary>
    public string DefaultAdminPassword { get; set; } = "";

    /// <summary>
    /// Most users that sign-ins may create; null means no limit.
    /// </summary>
    public int? UserLimit { get; set; }
}
