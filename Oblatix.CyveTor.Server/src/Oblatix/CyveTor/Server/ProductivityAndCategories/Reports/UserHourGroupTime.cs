/*
 * Holds a report's query filters (date range, timeline predicate, weekdays, hour window) and its
 * result row: total time per user, date, hour and group id.
 */
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public record UserHourGroupTimeQuery(
    DateOnly From,
    DateOnly To,
    Func<Timeline, bool> TimelineFilter,
    IReadOnlySet<DayOfWeek> DaysOfWeek,
    TimeOnlyHoursInterval HoursOfDay
);

public record UserHourGroupTime<T>(int UserId, DateOnly Date, TimeOnlyHours Hour, T GroupId, TimeSpanSeconds TotalTime) where T : struct;
