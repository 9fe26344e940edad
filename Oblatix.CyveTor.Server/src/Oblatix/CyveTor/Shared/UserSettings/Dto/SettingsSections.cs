using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

public class PathsSettings
{
    public string DataDir { get; set; }
}

public class DatabaseSettings
{
    public string Password { get; set; }
}

public class PrivacyAndNotificationsSettings
{
    public bool? ShowTrayIcon { get; set; }
    public bool ComingFromAwayNotification { get; set; }
}

public class GeneralSettings
{
    public bool AllowEdit { get; set; }
}

/// <summary>
/// "name\nkey" for a licence, "trial" for the trial.
/// </summary>
public class LicensingSettings
{
    public string License { get; set; }
}

public class TrackingSettings
{
    public bool AllowOffTheRecord { get; set; }
    public int AwayWhenInactiveFor { get; set; }
    public bool TrackPrivateBrowsing { get; set; }
    public TrackingScheduleDto Schedule { get; set; }
    public TrackingListsDto TrackingLists { get; set; }
}

public class ScreenshotsSettings
{
    public bool EnableScreenshots { get; set; }
}

public class AutomaticVersionCheckSettings
{
    public bool Enabled { get; set; }
}

/// <summary>
/// A timeline that the tracker publishes; Home "server" keeps it on the server.
/// </summary>
public class SettingsServerTimelineDto
{
    public string Home { get; set; }
    public string SchemaName { get; set; }
}

public class SettingsServer
{
    public string Url { get; set; }
    public SettingsServerTimelineDto[] Timelines { get; set; }
    public bool PublishScreenshots { get; set; }
    public int? SyncInterval { get; set; }
    public string ApproveTagsType { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }

    /// <summary>
    /// The setup form's choice of tags to load from the server: "approved" or "all".
    /// </summary>
    public static string ApprovedTagTypeMapper(string loadTagsFromServerOption)
    {
        return loadTagsFromServerOption switch
        {
            "approved" => "Approved",
            "all" => "All",
            _ => throw new ArgumentOutOfRangeException(nameof(loadTagsFromServerOption), loadTagsFromServerOption, null)
        };
    }
}
