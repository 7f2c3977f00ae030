/*
 * Each account update loads the user from _userDatabase by id, or by type and key, then checks its
 * state. It applies a change through a user method whose result replaces the loaded user, and
 * saves that result, all inside a Profiler.Task scope. Unlocking first compares a caller-supplied
 * lock secret with the decrypted stored one in constant time. It then stores a hashed password and
 * an encrypted token and cookie secret. The Active Directory name update handles users one at a
 * time, awaiting each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// A missing user throws here rather than returning null as SetPrimaryTeamAsync does. Only
        /// users of type ManicTime with a non-empty LockSecret may have a mail error recorded.
        /// </summary>
        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.SetMailErrorAsync"))
            {
                var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

                if (user == null)
                    throw new ArgumentException($"User with id {userId} could not be found.");
                
                if (user.UserType != "ManicTime")
                    throw new InvalidOperationException("Invalid user type");

                if (string.IsNullOrEmpty(user.LockSecret))
                    throw new InvalidOperationException("Invalid user active status.");

                // The setter's result is what gets saved, so it must be assigned back to user.
                user = user.SetMailError(mailError);

                await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.SetPrimaryTeamAsync"))
            {
                var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false))
                    .SingleOrDefault();

                // A missing user yields null instead of an exception, so callers must check the
                // result.
                if (user == null)
                    return null;

                user = user.SetPrimaryTeamId(primaryTeamId);
                
                return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UnlockUserAsync"))
            {
                // The cast throws InvalidCastException for any IUserSource that is not a
                // ManicTimeUser.
                var manicTimeUser = (ManicTimeUser)user;

                // All four values are required, and an empty string counts as missing.
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
                    string.IsNullOrEmpty(manicTimeUser.Password) ||
                    string.IsNullOrEmpty(manicTimeUser.Token) ||
                    string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    throw new ArgumentException("UnlockUser arguments are missing.");
                }

                var matchingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None).ConfigureAwait(false))
                    .SingleOrDefault();

                // Null means no match or no stored lock secret, and nothing is saved in either
                // case.
                if (matchingUser == null || matchingUser.LockSecret == null)
                    return null;

                if (!LockSecretMatches(TripleDesCipher.Decrypt(matchingUser.LockSecret), manicTimeUser.LockSecret))
                    return null;

                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                // The password is hashed, while the token and cookie secret are encrypted with the
                // same cipher used to decrypt the stored LockSecret above.
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

                var unlockedUser = matchingUser.Unlock(passwordHash, token, cookieSecret);
                return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Both secrets are compared as UTF-8 bytes. FixedTimeEquals takes the same time whatever
        /// the content for equal lengths and returns false when lengths differ, so "abc" against
        /// "abcd" fails. A null on either side never matches.
        /// </summary>
        private static bool LockSecretMatches(string storedSecret, string providedSecret)
        {
            if (storedSecret == null || providedSecret == null)
                return false;

            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(providedSecret));
        }

        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNamesFromActiveDirectory"))
            {
                // Users are awaited sequentially, so an exception from one stops the loop before
                // the remaining users.
                foreach (var user in users)
                    await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
