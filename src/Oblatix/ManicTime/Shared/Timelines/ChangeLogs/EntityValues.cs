namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// Field values of an entity in a change log.
/// </summary>
public class EntityValues(IReadOnlyDictionary<string, object?> values)
{
    public IReadOnlyDictionary<string, object?> Values { get; } = values;

    /// <summary>
    /// Null values are left out; of values with the same key the first is kept.
    /// </summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values)
    {
        var nonNull = new Dictionary<string, object?>();
        foreach (var value in values.Where(a => a.Value != null))
            nonNull.TryAdd(value.Key, value.Value);
        return new EntityValues(nonNull);
    }
}

/// <summary>
/// A change-log change, with the id of the entity it made.
/// </summary>
public record Change(string EntityId);

public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    /// <summary>
    /// Null unless both times are given and the end is after the start.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset? startTime, DateTimeOffset? endTime) =>
        startTime == null || endTime == null || endTime <= startTime ? null : new(startTime.Value, endTime.Value);

    public KeyValuePair<string, object?> CreateFieldValue() => new("timeInterval", this);
}
