/*
 * Resets user passwords and renames duplicate usernames in the user database. Both reset paths
 * check the request, load the one user matching type and key, hash the new password, pass the
 * token and cookie secret through TripleDesCipher.Encrypt, and save the user returned by the
 * user's own reset method. Only the ordinary path first requires the stored reset secret to match.
 * Each method runs inside a Profiler.Task scope named after it.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Mjml.Net;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        async Task<ServerUser> IUserService.ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(IUserService.ResetPasswordAsync)))
            {
                // An empty string is rejected the same as null, so an incomplete request throws
                // before any database access.
                if (
                    string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
                    || string.IsNullOrEmpty(manicTimeUser.Password)
                    || string.IsNullOrEmpty(manicTimeUser.Token)
                    || string.IsNullOrEmpty(manicTimeUser.CookieSecret)
                )
                {
                    throw new ArgumentException("ResetPassword arguments are missing.");
                }

                // SingleOrDefault gives null when no user matches and throws if more than one
                // does.
                var user = (await _userDatabase
                    .GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                        cancellationToken
                    )
                    .ConfigureAwait(false))
                    .SingleOrDefault();

                // An unknown user, a missing stored secret and a wrong secret all return null, so
                // the caller cannot tell them apart.
                if (
                    user == null
                    || user.PasswordResetSecret == null
                    || !PasswordResetSecretMatches(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret)
                )
                {
                    return null;
                }

                string password = _passwordHasher.HashPassword(manicTimeUser.Password);
                string token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                string cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

                // ResetPassword returns a new ServerUser; that object is what gets saved and
                // returned.
                ServerUser newUser = user.ResetPassword(password, token, cookieSecret);

                return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
            }
        }

        private static bool PasswordResetSecretMatches(string storedSecret, string providedSecret)
        {
            // Two nulls count as a match and one null as a mismatch.
            if (storedSecret == null || providedSecret == null)
            {
                return storedSecret == providedSecret;
            }

            // Both strings are viewed as UTF-16 bytes, two per char. FixedTimeEquals returns false
            // when the lengths differ, and otherwise takes the same time wherever the first
            // difference lies.
            return CryptographicOperations.FixedTimeEquals(
                MemoryMarshal.AsBytes(storedSecret.AsSpan()),
                MemoryMarshal.AsBytes(providedSecret.AsSpan())
            );
        }

        /// <summary>
        /// Works like ResetPasswordAsync without the reset secret, so any user matching type and
        /// key gets the new credentials.
        /// </summary>
        async Task<ServerUser> IUserService.ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(IUserService.ResetPasswordHardAsync)))
            {
                if (
                    string.IsNullOrEmpty(manicTimeUser.Password)
                    || string.IsNullOrEmpty(manicTimeUser.Token)
                    || string.IsNullOrEmpty(manicTimeUser.CookieSecret)
                )
                {
                    throw new ArgumentException("ResetPasswordHard arguments are missing.");
                }

                var user = (await _userDatabase
                    .GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                        cancellationToken
                    )
                    .ConfigureAwait(false))
                    .SingleOrDefault();

                if (user == null)
                {
                    return null;
                }

                var password = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

                var newUser = user.ResetPasswordHard(password, token, cookieSecret);

                return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
            }
        }

        async Task IUserService.RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(IUserService.RenameDuplicateUsernames)))
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

                // Windows-authenticated users are left out, and usernames that differ only in case
                // share a group. Only groups of two or more are kept.
                var groupedUsers =
                    users
                        .Where(u => u.AuthenticationType != AuthenticationType.Windows)
                        .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(u => u.Key, u => u.ToArray())
                        .Where(kvp => kvp.Value.Length > 1);

                foreach (var (_, duplicates) in groupedUsers)
                {
                    // Only when the global setting is exactly "Windows" is the group's username
                    // looked up as a Windows account. The duplicate whose ManicTimeAccountSid
                    // equals that account's UserKey, ignoring case, is kept. SingleOrDefault
                    // throws if two duplicates share it.
                    var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(duplicates[0].Username) : null;

                    var activeUser = windowsUser != null
                        ? duplicates.SingleOrDefault(r => string.Equals(r.ManicTimeAccountSid, windowsUser.UserKey, StringComparison.OrdinalIgnoreCase))
                        : duplicates[0];

                    // With no Windows match, the first user in the group is kept.
                    activeUser ??= duplicates[0];

                    int nonDeletedDuplicate = 0;

                    foreach (var user in duplicates.Where(r => r != activeUser))
                    {
                        // Suffixes run _old, _old1, _old2. For example, for Ann, ann and ANN with
                        // Ann kept, ann becomes ann_old and ANN becomes ANN_old1.
                        var oldUsername = user.Username + "_old" + (nonDeletedDuplicate == 0 ? "" : nonDeletedDuplicate.ToString());

                        // Each rename is saved separately, so a failure or cancellation partway
                        // leaves the earlier renames stored.
                        await _userDatabase.SaveAsync(user.Update(oldUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);

                        ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {oldUsername}.");

                        nonDeletedDuplicate = nonDeletedDuplicate + 1;
                    }
                }
            }
        }
    }
}
