/*
 * Runs two cleanup passes over stored users: one removes references held by users flagged as
 * deleted, and the other clears password resets older than one day by saving each affected user
 * back.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Extensions;
using Oblatix.ManicTime.Server.Settings;
using System.Security.Cryptography;
using Oblatix.ManicTime.Server.Teams;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var task = Profiler.Task($"{nameof(UserService)}.RemoveAllDeletedUserReferences");
            // The query must include users marked as deleted, because the deleted users are the
            // only ones processed below. Each is handled one at a time, in order.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            
            foreach (var user in users.Where(a => a.Deleted))
            {
                await RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
            }
        }
        
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var task = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllExpiredPasswordResetsAsync)}");
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
            // A reset counts as expired only when both the secret and the date are set and
            // strictly more than one day has passed. A reset made at 10:00 is expired at 10:30 the
            // next day (about 1.02 days), but not at exactly 10:00. The filter runs lazily during
            // the loop, so the current time is read again for each user.
            var expiredPasswordResets = users.Where(a => a.PasswordResetSecret != null && a.PasswordResetDate.HasValue && (_timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).Subtract(a.PasswordResetDate.Value).TotalDays > 1));
            
            foreach (var user in expiredPasswordResets)
            {
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
