using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ServerTags";

    /// <summary>
    /// The owner's timeline of server tags, if it has one.
    /// </summary>
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == SchemaName);
}

public class TagImportService(ITimelineService timelineService)
{
    /// <summary>
    /// Adds the source's activities to the target as it is stored now.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        var current = await timelineService.GetTimelineAsync(target.TimelineKey).ConfigureAwait(false) ?? target;
        await timelineService.SaveTimelineAsync(current with { Activities = [.. current.Activities, .. source.Activities] }, cancellationToken).ConfigureAwait(false);
    }
}
