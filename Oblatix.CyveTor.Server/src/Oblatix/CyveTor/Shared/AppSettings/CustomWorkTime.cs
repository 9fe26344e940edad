/*
 * Stores each user's own work time in the settings as an array under workTime.customWorkTime. Only
 * UserId is typed; every other JSON property is kept in the WorkTime extension dictionary. Reading
 * a missing key gives an empty list, and setting replaces the whole array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// A user's own work time; its fields beyond UserId are kept as stored.
/// </summary>
public record CustomWorkTime(int UserId)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? WorkTime { get; init; }
}

public static class WorkTimeAppSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.GetArray<CustomWorkTime>(CustomWorkTimeKey).ToList();
    }

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, IEnumerable<CustomWorkTime> customWorkTime)
    {
        updater.Update(CustomWorkTimeKey, customWorkTime);
    }
}
