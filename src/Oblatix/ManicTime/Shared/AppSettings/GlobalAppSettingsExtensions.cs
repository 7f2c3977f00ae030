using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Client settings as stored: the global entries are a JSON object of client-settings sections.
/// </summary>
public record ClientSettings
{
    public JObject? Global { get; init; }
}

public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Unset, the sign-in is with user name and password.
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>("authenticationType") ?? "ManicTime";

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<bool?>("multitenancyEnabled") ?? false;

    public static ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ClientSettings>("clientSettings") ?? new ClientSettings();

    public static void SetClientSettings(this GlobalAppSettingsUpdater updater, ClientSettings clientSettings) =>
        updater.Set("clientSettings", clientSettings);

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DeploymentFileDto>("deploymentContent");
}
