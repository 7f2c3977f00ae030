/*
 * Looks up Windows accounts through the Windows security APIs, and reads display names, emails and
 * domain user lists through System.DirectoryServices.AccountManagement. Find and FindBySecurityId
 * both end in FindByIdentityReference, which maps a security identifier to an account name and
 * builds a WindowsUser whose details delegate is this class's GetUserDetailsAsync. That method
 * tries the local machine store, then the domain. GetUsersAsync lists domain users, and both
 * methods run their blocking directory calls on the thread pool.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Finds Windows users.
    /// </summary>
    public class WindowsUserFinder : IWindowsUserFinder
    {
        /// <summary>
        /// Finds user by its username.
        /// </summary>
        /// <param name="username">Username (<c>DOMAIN\Username</c>)</param>
        [SupportedOSPlatform("windows")]
        public WindowsUser? Find(string username)
        {
            // A bare name gets the machine's NetBIOS domain and a backslash prepended, so "alice"
            // becomes that domain followed by "\alice". Names already containing a backslash or an
            // @ are used unchanged.
            var fullUsername = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + @"\" + username;
            var ntAccount = new NTAccount(fullUsername);
            try
            {
                // Translation failures derived from SystemException, such as an unknown account
                // name, make Find return null.
                var sid = ntAccount.Translate(typeof(SecurityIdentifier));
                return FindByIdentityReference(sid);
            }
            catch (SystemException)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds user by its security identifier.
        /// </summary>
        /// <param name="securityIdentifier">Security identifier.</param>
        [SupportedOSPlatform("windows")]
        public WindowsUser? FindBySecurityId(string securityIdentifier)
        {
            // A malformed identifier string makes the SecurityIdentifier constructor throw
            // ArgumentException, which this method does not catch.
            var sid = new SecurityIdentifier(securityIdentifier);
            return FindByIdentityReference(sid);
        }

        /// <summary>
        /// Tries to load user details of the specified <paramref name="securityIdentifier"/> from Active Directory using <see cref="PrincipalContext"/>.
        /// </summary>
        /// <param name="securityIdentifier">User security identifier (SID).</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        [SupportedOSPlatform("windows")]
        public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            // The token passed to Task.Run only prevents the work from starting if it is already
            // cancelled; once running, cancellation relies on the checks inside.
            return Task.Run(() =>
            {
                try
                {
                    // Machine is tried before Domain, so a local account that yields a name takes
                    // precedence over the domain lookup.
                    foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain })
                    {
                        // Cancellation is checked before and after each lookup, since the lookup
                        // itself cannot be interrupted. The resulting OperationCanceledException
                        // is caught and logged below, and the method then returns null.
                        cancellationToken.ThrowIfCancellationRequested();
                        var result = GetUserDetails(securityIdentifier, contextType);
                        cancellationToken.ThrowIfCancellationRequested();

                        // A result without a name is skipped, so the next context is tried.
                        if (result?.Name != null)
                        {
                            return result;
                        }
                    }
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }

                // Reached when neither context yields a named result.
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// Lists the users of the machine's domain with their login names (<c>DOMAIN\Username</c>).
        /// </summary>
        [SupportedOSPlatform("windows")]
        public Task<IEnumerable<WindowsUserInfo>> GetUsersAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // Every listed user gets the machine's NetBIOS domain as prefix, not a domain read
                // from each principal.
                var domain = SharedWindowsHelper.GetMachineNetBiosDomain();
                using var context = new PrincipalContext(ContextType.Domain);
                // A UserPrincipal template with no properties set acts as a query by example that
                // matches all user principals in the context.
                using var searcher = new PrincipalSearcher(new UserPrincipal(context));
                // ToArray finishes enumerating while the context and searcher are still open; they
                // are disposed when the lambda returns.
                return searcher.FindAll().OfType<UserPrincipal>()
                    .Select(a => new WindowsUserInfo(domain + @"\" + a.SamAccountName, a.EmailAddress, a.GivenName, a.Surname))
                    .ToArray()
                    .AsEnumerable();
            }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType)
        {
            try
            {
                using var context = new PrincipalContext(contextType);
                // The security identifier string is passed as the identity value to search for.
                using var userPrincipal = UserPrincipal.FindByIdentity(context, securityIdentifier);

                if (userPrincipal != null)
                {
                    // When DisplayName is null, the principal's Name is used instead, and the
                    // email may be null.
                    return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress);
                }
            }
            catch (Exception exception)
            {
                // A failure in one context is logged and yields null, so the caller's loop moves
                // on to the next context.
                ApplicationLog.WriteError(exception);
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser? FindByIdentityReference(IdentityReference sid)
        {
            try
            {
                // An identifier with no mapped account throws IdentityNotMappedException, which
                // becomes null. Other exceptions propagate to Find or FindBySecurityId.
                var ntAccount = sid.Translate(typeof(NTAccount));
                // The method group GetUserDetailsAsync becomes the user's details delegate, so
                // WindowsUser.GetUserDetailsAsync ends up in the machine-then-domain lookup above.
                return new WindowsUser(sid.ToString(), ntAccount.Value, GetUserDetailsAsync);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
