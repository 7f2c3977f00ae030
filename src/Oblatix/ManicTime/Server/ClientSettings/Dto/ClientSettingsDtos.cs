using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// Content of the tracker settings file.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}

/// <summary>
/// The global client-settings sections; the licensing section is kept under "License".
/// </summary>
public class ClientSettingsGlobalDto
{
    [JsonProperty("License")]
    public ClientSettingsLicensingDto? Licensing { get; set; }
}
