namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The schemas of the timelines that trackers publish.
/// </summary>
public static class ChangeLogSchemas
{
    public static readonly TimelineSchema Application = Create("CyveTor/Applications");
    public static readonly TimelineSchema Document = Create("CyveTor/Documents");
    public static readonly TimelineSchema ComputerUsage = Create("CyveTor/ComputerUsage");
    public static readonly TimelineSchema Tag = Create("CyveTor/Tags");

    private static TimelineSchema Create(string name) => new(new TimelineSchemaType(name));
}
