/*
 * Resolves server-side user records from user sources, creating them on first sight and keeping
 * stored usernames current. GetOrCreateUsersAsync feeds each source through GetOrCreateUserAsync.
 * That method holds a per-user async lock around the lookup and any insert or update, and asks
 * IsUserCountBelowLicenseLimitAsync whether a new user may start active. LockUserAsync separately
 * stores an encrypted lock secret on an existing record.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Db;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IDisposable = System.IDisposable;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.GetOrCreateUserAsync"))
			{
				// The lock key is the formatted user type and key, so concurrent calls for the
				// same user run one at a time; without it both could miss the lookup and insert
				// duplicates, which would make SingleOrDefault throw later.
				using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
				{
					ServerUser serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

					if (serverUser == null)
					{
						// Only automatic users will ever get here
						if (userSource.GetType() == typeof(ManicTimeUser))
						{
							// The check is on the exact type, so a subclass of ManicTimeUser still
							// falls through to automatic creation.
							throw new UserNotFoundException();
						}

						using (Profiler.Task("CreateUser"))
						{
							// Details may come back null, giving an empty name and a null email.
							UserDetails userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

							serverUser = ServerUser.CreateNew(
									userSource.UserType,
									userSource.UserKey,
									username: userSource.Username ?? "",
									name: userDetails?.Name ?? "",
									email: userDetails?.Email);

							var isUnderLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
							if (!isUnderLimit)
							{
								// Example: with a limit of 5 and 5 active users, 5 < 5 is false,
								// so the new user is saved already archived.
								serverUser = serverUser.Archive();
							}

							serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
						}

						return new GetOrCreateUserResult(serverUser, userWasCreated: true);
					}
					else
					{
						// A null source username counts as empty, so a stored empty username with
						// a null source causes no save.
						if (serverUser.Username != (userSource.Username ?? ""))
						{
							// Usernames can change, so the stored one is updated.
							serverUser = await _userDatabase.SaveAsync(serverUser.Update(username: userSource.Username ?? "", newName: serverUser.DisplayName, newUserKey: serverUser.UserKey), cancellationToken).ConfigureAwait(false);
						}

						return new GetOrCreateUserResult(serverUser, userWasCreated: false);
					}
				}
			}
		}

		public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
			{
				// Actually it would be better to do this concurrently but avoiding scenario
				// where multiple threads create the same user.

				List<ServerUser> users = new List<ServerUser>();

				foreach (IUserSource userSource in userSources)
				{
					// Sources are processed one at a time and results keep input order; the first
					// exception stops the rest.
					GetOrCreateUserResult userResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
					users.Add(userResult.ServerUser);
				}

				return users.ToArray();
			}
		}

		private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
		{
			var license = _licenseReader.GetStatus();
			var userCount = (await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false)).Length;
			// Without a license the limit is 1: the first user (0 < 1) is active, and later ones
			// are archived.
			var userCountLimit = license?.CurrentLicenseData.Limit ?? 1;

			return userCount < userCountLimit;
		}

		public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.LockUserAsync"))
			{
				// Any other source type makes this cast throw.
				ManicTimeUser manicTimeUser = (ManicTimeUser)user;

				if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
					throw new ArgumentException("LockUser arguments are missing.");

				// Lock the user in the database
				var result = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
				ServerUser serverUser = result.SingleOrDefault();
				if (serverUser == null)
				{
					// An unknown user yields null rather than an exception.
					return null;
				}
				else
				{
					ServerUser newUserServerUser = await _userDatabase.SaveAsync(serverUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret)), cancellationToken).ConfigureAwait(false);

					return newUserServerUser;
				}
			}
		}
	}
}
