namespace Oblatix.CyveTor.Shared.Timelines.ActivityGroups.Schema;

/// <summary>
/// The activity fields that legacy text data carries.
/// </summary>
public class Activity
{
    public bool IsOvernightActivity { get; set; }
    public int? RelatedActivityId { get; set; }
    public string? Notes { get; set; }
}
