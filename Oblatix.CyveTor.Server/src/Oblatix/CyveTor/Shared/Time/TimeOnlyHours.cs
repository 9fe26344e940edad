namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// An hour of the day, 0 to 23.
/// </summary>
public readonly record struct TimeOnlyHours(int Hour);

/// <summary>
/// The hours of the day from From up to, not including, To.
/// </summary>
public readonly record struct TimeOnlyHoursInterval(TimeOnlyHours From, TimeOnlyHours To);

public readonly record struct TimeSpanSeconds(long Seconds);
