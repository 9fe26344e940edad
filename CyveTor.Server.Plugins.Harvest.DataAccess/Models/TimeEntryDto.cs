/*
 * These records give the shape of the JSON time entry payload, and JsonPropertyName maps
 * snake_case keys such as spent_date onto PascalCase members.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record TimeEntryDto(long Id, UserDto User, ProjectDto Project, TaskDto Task, double Hours, string Notes, [property: JsonPropertyName("spent_date")] DateOnly SpentDate, [property: JsonPropertyName("task_assignment")] TaskAssignmentDto TaskAssignment);

/// <summary>
/// Holds one page of time entries together with its links object.
/// </summary>
public record TimeEntriesResponseDto(LinksDto Links, [property: JsonPropertyName("time_entries")] TimeEntryDto[] TimeEntries);
