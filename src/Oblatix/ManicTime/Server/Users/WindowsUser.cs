/*
 * Represents a Windows account by its security identifier string and username, with an optional
 * delegate that loads the display name and email by that identifier. Create builds one from a
 * WindowsIdentity. GetUserDetailsAsync calls the delegate first under a timeout token, then again
 * under the caller's token if the first call returned null.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Windows user.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails>?>? getUserDetailsBySidAsync = null) : IUserSource
    {
        /// <summary>
        /// Type of the user.
        /// </summary>
        public string UserType => "Windows";

        /// <summary>
        /// Unique user key (security identifier).
        /// </summary>
        public string UserKey { get; } = securityId;

        /// <summary>
        /// Windows username.
        /// </summary>
        public string Username { get; } = username;

        /// <summary>
        /// Creates new instance of <see cref="WindowsUser"/> class.
        /// </summary>
        public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>?>? getUserDetailsBySidAsync = null)
        {
            if (windowsIdentity == null)
            {
                throw new ArgumentNullException(nameof(windowsIdentity));
            }

            // An identity with no User security identifier, such as an anonymous one, is rejected
            // because there would be no key to store.
            if (windowsIdentity.User == null)
            {
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
            }

            // The SID's string form becomes UserKey, and the identity's Name becomes the username.
            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
        }

        /// <summary>
        /// Tries to load user details from Active Directory.
        /// </summary>
        public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Without a delegate, no details can be loaded and the result is null.
            if (getUserDetailsBySidAsync == null)
            {
                return null;
            }

            // The timeout token is separate from cancellationToken, so the first attempt is
            // bounded only by the timeout and not by the caller's cancellation.
            using var timeoutToken = new CancellationTokenSource();

            timeoutToken.CancelAfter(timeout);
            // Exceptions from this first attempt are not caught here and reach the caller.
            var userDetails = await getUserDetailsBySidAsync(UserKey, timeoutToken.Token)!;
            if (userDetails != null)
            {
                return userDetails;
            }

            try
            {
                // The second attempt has no timeout. Any exception it raises is logged, and the
                // method then returns null.
                return await getUserDetailsBySidAsync(UserKey, cancellationToken)!;
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }

            return null;
        }
    }
}
