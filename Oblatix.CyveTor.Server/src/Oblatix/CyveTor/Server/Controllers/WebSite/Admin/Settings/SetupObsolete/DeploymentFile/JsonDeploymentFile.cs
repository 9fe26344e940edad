/*
 * Models the legacy deployment file stored under the app setting key deploymentFile and maps it to
 * CyveTorSettings, the form handed to trackers. The mapping copies each section across and renames
 * _override to Override. It reduces AutomaticVersionCheck to its Enabled flag in Upgrade.Check.
 * DeploymentFileHelper sets and clears _override around storing and reading.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.UserSettings.Dto;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// The deployment file of older trackers, stored as JSON and handed out as CyveTorSettings.xml.
/// Paths, Database and Server are null unless set; the other sections always exist.
/// </summary>
public class JsonDeploymentFile
{
    public string _override { get; set; }
    public PathsSettings Paths { get; set; }
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();
    public DatabaseSettings Database { get; set; }
    public GeneralSettings General { get; set; } = new();
    public LicensingSettings Licensing { get; set; } = new();
    public TrackingSettings Tracking { get; set; } = new();
    public ScreenshotsSettings Screenshots { get; set; } = new();
    public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();
    /// <summary>
    /// Server, like Paths and Database, has no initialiser, so the mapped CyveTorSettings gets null
    /// for it when the file sets none.
    /// </summary>
    public SettingsServer Server { get; set; }

    public static CyveTorSettings CreateCyveTorSettingsFromJson(JsonDeploymentFile json)
    {
        return new CyveTorSettings
        {
            Override = json._override,
            Paths = json.Paths,
            PrivacyAndNotifications = json.PrivacyAndNotifications,
            Database = json.Database,
            General = json.General,
            Licensing = json.Licensing,
            Tracking = json.Tracking,
            Screenshots = json.Screenshots,
            Upgrade = new CyveTorSettingsUpgrade { Check = json.AutomaticVersionCheck.Enabled },
            Server = json.Server
        };
    }
}

public static class JsonDeploymentFileAppSettingsExtensions
{
    private const string DeploymentFileKey = "deploymentFile";

    public static JsonDeploymentFile GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<JsonDeploymentFile>(DeploymentFileKey);
    }

    public static void SetDeploymentFile(this IGlobalAppSettingsUpdater updater, JsonDeploymentFile deploymentFile)
    {
        updater.Update(DeploymentFileKey, deploymentFile);
    }
}
