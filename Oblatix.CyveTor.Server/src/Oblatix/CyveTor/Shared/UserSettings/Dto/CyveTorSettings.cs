namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// The XML settings file of older trackers (CyveTorSettings.xml).
/// </summary>
public class CyveTorSettings
{
    public string Override { get; set; }
    public PathsSettings Paths { get; set; }
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }
    public DatabaseSettings Database { get; set; }
    public GeneralSettings General { get; set; }
    public LicensingSettings Licensing { get; set; }
    public TrackingSettings Tracking { get; set; }
    public ScreenshotsSettings Screenshots { get; set; }
    public CyveTorSettingsUpgrade Upgrade { get; set; }
    public SettingsServer Server { get; set; }
}

public class CyveTorSettingsUpgrade
{
    public bool Check { get; set; }
}
