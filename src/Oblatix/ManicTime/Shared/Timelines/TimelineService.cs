/*
 * Stores timelines with their activities as a list in a JSON file under the data directory, looked
 * up by timeline key. Reads return the file's current list. Saves and deletes change it in one
 * update each, and deletes are logged with the given reason.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineActivity(DateTime StartTime, DateTime EndTime, string Name);

public record Timeline(string TimelineKey, int OwnerId, string SchemaName, TimelineActivity[] Activities);

public interface ITimelineService
{
    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline?> GetTimelineAsync(string timelineKey);

    /// <summary>
    /// Adds the timeline, or replaces the one with its key.
    /// </summary>
    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Timelines, kept in timelines.json.
/// </summary>
public class TimelineService(IGlobalAppSettingsSnapshot settings, ILogger<TimelineService> logger) : ITimelineService
{
    /// <summary>
    /// The file path comes from the settings snapshot taken when this service is built.
    /// </summary>
    private readonly JsonFile<List<Timeline>> _timelines = new(settings.DataDir(), "timelines.json");

    public Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IEnumerable<Timeline>>(_timelines.Read());

    /// <summary>
    /// Gives the first timeline with that key, or null; the key comparison is case-sensitive.
    /// </summary>
    public Task<Timeline?> GetTimelineAsync(string timelineKey) =>
        Task.FromResult(_timelines.Read().FirstOrDefault(a => a.TimelineKey == timelineKey));

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        _timelines.Update(timelines =>
        {
            // Removing before adding keeps one timeline per key; the saved timeline moves to the
            // end of the list.
            timelines.RemoveAll(a => a.TimelineKey == timeline.TimelineKey);
            timelines.Add(timeline);
        });
        return Task.CompletedTask;
    }

    public Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment = null, CancellationToken cancellationToken = default)
    {
        // An unknown key removes nothing but is still logged as deleted.
        _timelines.Update(timelines => timelines.RemoveAll(a => a.TimelineKey == timelineKey));
        logger.LogInformation("Timeline {TimelineKey} deleted: {Reason}", timelineKey, reason);
        return Task.CompletedTask;
    }
}
