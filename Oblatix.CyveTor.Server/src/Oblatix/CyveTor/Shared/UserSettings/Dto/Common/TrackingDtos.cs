namespace Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

/// <summary>
/// The days of the week (0 is Sunday) on which tracking runs, each with its hours.
/// </summary>
public class TrackingScheduleDto
{
    public Day[] Days { get; set; }
}

public class Day
{
    public Day()
    {
    }

    public Day(int dayOfWeek, TrackingEnabledDto[] enabled)
    {
        DayOfWeek = dayOfWeek;
        Enabled = enabled;
    }

    public int DayOfWeek { get; set; }
    public TrackingEnabledDto[] Enabled { get; set; }
}

/// <summary>
/// Hours of a day in which tracking runs, as hh:mm.
/// </summary>
public class TrackingEnabledDto
{
    public TrackingEnabledDto()
    {
    }

    public TrackingEnabledDto(string from, string to)
    {
        From = from;
        To = to;
    }

    public string From { get; set; }
    public string To { get; set; }
}

/// <summary>
/// The applications and web sites that are tracked only (whitelist) or not (blacklist).
/// </summary>
public class TrackingListsDto
{
    public bool IncludeChildProcesses { get; set; }
    public string[] ProcessWhitelist { get; set; }
    public string[] ProcessBlacklist { get; set; }
    public string[] WebsiteWhitelist { get; set; }
    public string[] WebsiteBlacklist { get; set; }
}
