/*
 * Flattens a deserialized time entry into one record of ids, names, hours, notes, date and billing
 * flag.
 */
using System;
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record TimeEntry(long? Id, long UserId, string Username, long ProjectId, string ProjectName, long TaskId, string TaskName, double Hours, string Notes, DateOnly SpentDate, bool Billable)
{
    public static TimeEntry FromDto(TimeEntryDto dto)
    {
        // Billable is read from the nested task assignment, and every nested DTO must be non-null
        // here.
        return new TimeEntry(dto.Id, dto.User.Id, dto.User.Name, dto.Project.Id, dto.Project.Name, dto.Task.Id, dto.Task.Name, dto.Hours, dto.Notes, dto.SpentDate, dto.TaskAssignment.Billable);
    }
    
}
