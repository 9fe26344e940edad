namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// The task named in an entry.
/// </summary>
public record TaskDto(long Id, string Name);

/// <summary>
/// The task's assignment to the project; it tells whether the entry is billable.
/// </summary>
public record TaskAssignmentDto(bool Billable);
