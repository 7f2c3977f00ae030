/*
 * Deletes a user by loading the record, marking it deleted and saving it, then clearing what
 * refers to that user. Two private helpers do parts of that clearing: one drops custom work-time
 * entries that list the user, and one deletes every timeline owned by the user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete"))
            {
                // SingleOrDefault gives null when no user matches, and throws if more than one
                // does.
                var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                // Missing or already-deleted users are skipped, so calling this again does
                // nothing.
                if (serverUser != null && !serverUser.Deleted)
                {
                    // The returned record replaces the old one, so the cleanup sees the saved,
                    // deleted state.
                    serverUser = await _userDatabase.SaveAsync(serverUser.Delete(), cancellationToken).ConfigureAwait(false);
                    await RemoveAllUserReferences(serverUser, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteCustomSettings(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            // The general updater is used only for OpenIdConnect with multitenancy; every other
            // case uses the global scope.
            using var updater = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            var customWorkTimes = updater.GetWorkTimeCustomWorkTime();
            // The whole entry goes, not just the id. An entry with Users [3, 7] is removed for
            // user 7, and entries whose Users is null stay.
            var userIdSettings = customWorkTimes.Where(e => e.Users?.Contains(userId) == true).ToArray();
            // The change is committed only when something was removed.
            if (userIdSettings.Any())
            {
                customWorkTimes.RemoveRange(userIdSettings);
                updater.SetWorkTimeCustomWorkTime(customWorkTimes);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteTimelines(int userId, CancellationToken cancellationToken)
        {
            // All timelines are fetched first, then filtered by owner in memory.
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(e => e.GetUserID() == userId);
            foreach (var timeline in timelines)
            {
                // Deletions run one after another, each tagged with the "DeleteUser" reason.
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
