using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

/// <summary>
/// Whether the client user named in a setup form can sign in; Forbidden when it exists but is
/// locked.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Valid,
    Invalid,
    Forbidden
}
