using System.Text.Json;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// A JSON object of settings sections, changed section by section.
/// </summary>
public class DynamicSettings(string? json)
{
    private readonly JsonObject _settings = json == null ? new JsonObject() : JsonNode.Parse(json)!.AsObject();

    public DynamicSettings Update(string key, object value)
    {
        _settings[key] = JsonSerializer.SerializeToNode(value, JsonFileStore.Options);
        return this;
    }

    public string Serialize() => _settings.ToJsonString();
}
