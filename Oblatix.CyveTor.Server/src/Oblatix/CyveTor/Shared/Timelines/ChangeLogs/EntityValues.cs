namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change of the change log; EntityId names the entity it made.
/// </summary>
public record Change(int EntityId);

/// <summary>
/// The field values of an entity by field name.
/// </summary>
public record EntityValues(IReadOnlyDictionary<string, object> Values)
{
    /// <summary>
    /// Null values are left out; of two values of one field, the later one is kept.
    /// </summary>
    public static EntityValues CreateNonNullValues(IEnumerable<KeyValuePair<string, object>> values)
    {
        var result = new Dictionary<string, object>();
        foreach (var (key, value) in values)
        {
            if (value != null)
                result[key] = value;
        }

        return new EntityValues(result);
    }
}

/// <summary>
/// When an activity ran; only an interval whose end is not before its start is valid.
/// </summary>
public record ActivityTimeInterval(DateTime Start, DateTime End)
{
    public static ActivityTimeInterval? CreateValidOrNull(DateTime? start, DateTime? end)
    {
        return start == null || end == null || end < start ? null : new ActivityTimeInterval(start.Value, end.Value);
    }

    public KeyValuePair<string, object?> CreateFieldValue() => new("timeInterval", this);
}
