/*
 * Removes everything tied to a server user and then the user record itself. The first steps run
 * inside a user context scope built for that user, with no authorization token and the user's
 * settings scope: timelines, server role assignments, leaves, notifications and annual leave
 * allowances are deleted, plus tenant-wide data when multitenancy is enabled. After that scope is
 * disposed, the user is taken out of teams, and custom settings, screenshots and user-scope app
 * settings are cleared. Without multitenancy, the user's assignments are then removed. The user
 * record is deleted last.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Each step is awaited in turn, so a failure partway stops the sequence and leaves the
        /// later data, including the user record, in place.
        /// </summary>
        public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            // The profiler block spans the whole removal, so its timing covers every step below.
            using (Profiler.Task("UserService.RemoveAllUserReferences"))
            {
                // Delete all timelines
                using (var userContextScope = _userContextScopeFactory.Create(
                           new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
                {
                    // Timelines are deleted while the user context scope is active; the scope is
                    // disposed before team removal begins.
                    await DeleteTimelines(user.UserId, cancellationToken).ConfigureAwait(false);

                    // Delete all user's server role assignments
                    await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

                    // Delete all leaves
                    await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

                    // Delete all notifications
                    await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                    // Remove Annual leave allowances for user
                    var query = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                    // All allowances are loaded and filtered in memory, and ToArray materializes
                    // the result before any of them is deleted.
                    var allAnnualLeaves = query.Where(x => x.UserId == user.UserId).ToArray();

                    foreach (var annualLeave in allAnnualLeaves)
                    {
                        // Each delete is passed CancellationToken.None rather than the caller's
                        // token, and the loop itself never checks for cancellation.
                        await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
                    }

                    // With multitenancy enabled, these deletes cover the whole tenant rather than
                    // only this user: all leave types, all tag combination lists and every
                    // assignment.
                    if (_multitenancySettings.Enabled)
                    {
                        // Delete leave types
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                        // Delete tag combination lists (time category combination lists)
                        await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                        // Delete all assignments
                        var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                        using (updater)
                        {
                            // DeleteAll stages the removal of every assignment, and CommitAsync
                            // then persists it before the updater is disposed.
                            updater.DeleteAll();
                            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                // Remove user from all teams
                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    
                foreach(var team in teams)
                {
                    // Teams without this user are skipped, so only teams that actually change are
                    // saved, each with the member removed.
                    if(!team.Members.Any(x => x.UserId == user.UserId))
                    {
                        // User, which is being deleted is not in this team. No need to continue.
                        continue;
                    }

                    // Remove user from team
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }
    
                // Delete all custom working hour settings specific for the deleted user
                await DeleteCustomSettings(user.UserId, cancellationToken).ConfigureAwait(false);

                // Delete the user's screenshots
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);
    
                // Remove settings for this user
                var snapshot = await _globalAppSettings.GetUpdaterAsync(
                        new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken)
                    .ConfigureAwait(false);

                using (snapshot)
                {
                    // Every root key in the user's settings scope is staged for deletion; nothing
                    // is stored until CommitAsync runs.
                    foreach (var key in snapshot.GetAllRootKeys())
                    {
                        snapshot.Delete(key);
                    }

                    // Email report settings
                    snapshot.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);

                    // One commit persists both the key deletions and the email report cleanup.
                    await snapshot.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // Remove user's assignments
                if (!_multitenancySettings.Enabled)
                {
                    // This branch and the multitenant branch above are mutually exclusive, so
                    // assignments are removed exactly once either way.
                    var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    using (updater)
                    {
                        // Only assignments whose AssignedToUser matches this user are removed
                        // here.
                        updater.DeleteRange(x => x.AssignedToUser == user.UserId);
                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // Delete the user
                await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
