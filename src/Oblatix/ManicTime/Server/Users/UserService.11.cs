/*
 * Refreshes a stored user's username, display name and email from the Windows account whose
 * security identifier is the user's key. It saves only when one of those values differs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Service used to handle server users.
    /// </summary>
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Updates name for the specified <paramref name="user"/> from Active Directory.
        /// </summary>
        /// <param name="user">User to update.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(UpdateNameFromActiveDirectory)}");

            // The lookup happens only when the configured authentication type is "Windows". Any
            // other type leaves windowsUser null and ends the method.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
            if (windowsUser == null)
            {
                return;
            }

            // Details are allowed 30 seconds on the first attempt and may come back null, which
            // every later use handles with null-conditionals.
            var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
            // Returns early when the display name would not change (no name in the details, or an
            // equal name), the username matches, and the details carry no email or an equal one.
            // For example, an equal name, a null email and a matching username save nothing.
            if (!(userDetails?.Name != null && user.DisplayName != userDetails.Name) && (user.Username == windowsUser.Username) && (userDetails?.Email == null || user.Email == userDetails.Email))
            {
                return;
            }

            // Missing detail values fall back to the user's current display name and email, and
            // the user key is kept unchanged.
            await _userDatabase.SaveAsync(user.Update(windowsUser.Username, userDetails?.Name ?? user.DisplayName, user.UserKey, userDetails?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
        }
    }
}
