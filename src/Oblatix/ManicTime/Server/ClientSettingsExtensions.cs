using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class ClientSettingsExtensions
{
    /// <summary>
    /// Null when no global client settings are stored.
    /// </summary>
    public static ClientSettingsGlobalDto? DeserializeGlobal(this Shared.AppSettings.ClientSettings clientSettings) =>
        clientSettings.Global?.ToObject<ClientSettingsGlobalDto>();
}
