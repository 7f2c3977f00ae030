/*
 * Merges a user's timeline into that user's server tag timeline. After checking the edit-timelines
 * permission, it loads the source timeline and the owner's server tag timeline, imports the
 * source's tags, and then deletes the source. Each step holds an update lock on only the timeline
 * it changes, and the locks are taken one after the other, so the two timelines are never locked
 * together. An Autofac module registers the service per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
	public class MyTimelinesControllerService
	{
		private readonly ITimelineService _timelineService;
		private readonly ServerTagTimelineService _serverTagTimelineService;
		private readonly TagImportService _tagImportService;
		private readonly TimelineLockService _timelineLockService;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public MyTimelinesControllerService(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService,
			TagImportService tagImportService, TimelineLockService timelineLockService,
			IAuthorizationTokenAccessor authorizationTokenAccessor)
		{
			_timelineService = timelineService;
			_serverTagTimelineService = serverTagTimelineService;
			_tagImportService = tagImportService;
			_timelineLockService = timelineLockService;
			_authorizationTokenAccessor = authorizationTokenAccessor;
		}

		public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

			var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey).ConfigureAwait(false);
			// An unknown key is a not-found error. A missing server tag timeline, or merging that
			// timeline into itself, is a validation error.
			if (sourceTimeline is null)
				throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

			var serverTagTimeline =
				await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken)
					.ConfigureAwait(false);
			if (serverTagTimeline is null)
				throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

			if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
				throw new OperationValidationException("Cannot merge same timeline!");

			// The import runs before the delete so the tags are copied while the source still
			// exists. If the import throws, the delete is never reached and the source stays. Each
			// lock request passes a 10-second timeout and the caller's cancellation token.
			using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
			{
				await _tagImportService
					.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.None, cancellationToken)
					.ConfigureAwait(false);
			}

			using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
			{
				// The source is deleted with a fixed reason text and no system environment.
				await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline",
					systemEnvironment: null, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	public class MyTimelinesModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// One instance per lifetime scope, so calls resolved within the same scope share it.
			builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
		}
	}


	/// <summary>
	/// Plain data holder describing one timeline, with settable properties and no logic.
	/// </summary>
	public class TimelineViewModel
	{
		public string Username { get; set; }
		public string TimelineKey { get; set; }
		public string SchemaName { get; set; }
		public string DisplayName { get; set; }
		public DateTime UpdatedUtcTime { get; set; }
		public int CurrentChangeId { get; set; }
		public string Version { get; set; }
		public string DeviceDisplayName { get; set; }
		public bool CanDelete { get; set; }
		public bool CanMerge { get; set; }
	}
}
