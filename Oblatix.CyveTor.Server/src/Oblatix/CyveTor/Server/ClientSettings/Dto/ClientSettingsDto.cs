/*
 * Client settings are kept under the app setting key clientSettings, with Global as a raw JSON
 * string. DeserializeGlobal turns it into typed sections using the data folder's web-style JSON
 * options, so camelCase names such as licensing match.
 */
using System.Text.Json;
using Oblatix.CyveTor.Server.Data;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The settings that the server hands to its clients; Global is a JSON object of sections.
/// </summary>
public record ClientSettingsDto(string? Global)
{
    public ClientSettingsGlobalDto DeserializeGlobal()
    {
        // A null Global gives empty sections, so Licensing is null rather than an error.
        return Global == null ? new ClientSettingsGlobalDto() : JsonSerializer.Deserialize<ClientSettingsGlobalDto>(Global, JsonFileStore.Options)!;
    }
}

public class ClientSettingsGlobalDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}

public static class ClientSettingsAppSettingsExtensions
{
    private const string ClientSettingsKey = "clientSettings";

    public static ClientSettingsDto GetClientSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        // When the setting is unset, a DTO with a null Global is returned instead of null.
        return snapshot.Get<ClientSettingsDto>(ClientSettingsKey) ?? new ClientSettingsDto((string?)null);
    }

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettingsDto clientSettings)
    {
        updater.Update(ClientSettingsKey, clientSettings);
    }
}
