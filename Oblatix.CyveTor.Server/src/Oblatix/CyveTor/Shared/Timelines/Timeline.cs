using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.Tagging;

namespace Oblatix.CyveTor.Shared.Timelines;

public record TimelineSchemaType(string Name);

public record TimelineSchema(TimelineSchemaType Type);

/// <summary>
/// A user's timeline of one schema from one device. Home "server" marks a timeline that is kept
/// on the server, as a tag timeline published with home server.
/// </summary>
public record Timeline
{
    public const string ServerHome = "server";

    public string TimelineKey { get; init; } = "";
    public int OwnerId { get; init; }
    public string SchemaName { get; init; } = "";
    public string? Home { get; init; }
    public string? DeviceDisplayName { get; init; }
    public Tag[] Tags { get; init; } = [];

    [JsonIgnore]
    public TimelineSchema Schema => new(new TimelineSchemaType(SchemaName));

    public string? GetDeviceDisplayName(string? unknownDeviceName)
    {
        return string.IsNullOrEmpty(DeviceDisplayName) ? unknownDeviceName : DeviceDisplayName;
    }
}

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId = null, CancellationToken cancellationToken = default);
}
