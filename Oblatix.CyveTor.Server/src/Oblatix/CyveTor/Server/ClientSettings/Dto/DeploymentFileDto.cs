using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The settings file that CyveTor trackers are installed with. _override "forbid" keeps users
/// from overriding them.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsPathsDto? Paths { get; set; }
    public ClientSettingsServerDto? Server { get; set; }
    public string? _override { get; set; }
}

public class ClientSettingsPathsDto
{
    public string? DataDir { get; set; }
}

/// <summary>
/// The server that the tracker signs in to: with an access token (CyveTor users) or a Windows
/// username and password.
/// </summary>
public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? AccessToken { get; set; }
}

public static class DeploymentContentAppSettingsExtensions
{
    private const string DeploymentContentKey = "deploymentContent";

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<DeploymentFileDto>(DeploymentContentKey);
    }

    public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto deploymentFile)
    {
        updater.Update(DeploymentContentKey, deploymentFile);
    }
}
