using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>
    /// Whether a client user can be used by the tracker; sent by name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ClientValidStatus
    {
        Valid,
        Invalid,
        Locked,
    }
}
