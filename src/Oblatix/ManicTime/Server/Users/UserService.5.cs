/*
 * Looks up server users by user type and key, works out which operations each user may perform,
 * creates a user the first time one is seen, and starts a password reset. GetOrCreateAsync holds
 * the create-user lock around both the lookup and TryCreateNewUserAsync, so the existence check
 * and the insert happen together while it is held. The first user ever created is enabled and gets
 * the default admin password.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Providers;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Validation;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default)
	{
		using var profiling = Profiler.Task();

		var query = UserDatabaseQuery.All
			.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
		var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

		// SingleOrDefault gives null when no row matches and throws when more than one does.
		return users.SingleOrDefault();
	}

	public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
		int currentUserId,
		IEnumerable<ServerUser> users,
		CancellationToken cancellationToken = default)
	{
		// The result of the license-limit check is passed as the third argument of the per-user
		// builder.
		var isLimitedToCurrentUser = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

		var usersOperationBuilder = new UsersAllowedOperationsBuilder(
			new UserAllowedOperationsBuilder(
				_globalAppSettings.GetSnapshot().AuthenticationType(),
				currentUserId,
				isLimitedToCurrentUser));

		// ToDictionary throws if two users share a UserId.
		return users.ToDictionary(a => a.UserId, usersOperationBuilder.GetFor);
	}

	public async Task<GetOrCreateUserResult> GetOrCreateAsync(IUserSource userSource, CancellationToken cancellationToken = default)
	{
		using var profiling = Profiler.Task();

		// The lock covers the lookup and the creation, so a caller cannot miss a user that another
		// caller is in the middle of creating.
		using var createUserlock = await _lockManager.GetCreateUserLock().ConfigureAwait(false);

		var serverUser = await GetAsync(userSource, cancellationToken).ConfigureAwait(false);

		if (serverUser != null)
		{
			return new(serverUser, UserUpdateType.None, IsNewUser: false);
		}

		return await TryCreateNewUserAsync(userSource).ConfigureAwait(false);
	}

	/// <summary>
	/// Tries to create a new user in the database for the logged in user if it doesn't already exist.
	/// </summary>
	/// <returns>Returns the logged in user.</returns>
	private async Task<GetOrCreateUserResult> TryCreateNewUserAsync(IUserSource userSource)
	{
		var user = await _userProvider.GetUserDetailsAsync(userSource).ConfigureAwait(false);
		if (user == null)
		{
			return new(null, UserUpdateType.None, IsNewUser: false)
			{
				CreationSkippedReason = UserCreationSkippedReason.UserNotFound,
			};
		}

		var userCount = await GetUserCountAsync().ConfigureAwait(false);

		// With UserLimit 10 and 10 existing users, creation is skipped; a null UserLimit never
		// blocks creation.
		if (_appSettings.UserLimit.HasValue && userCount >= _appSettings.UserLimit)
		{
			return new(null, UserUpdateType.None, IsNewUser: false)
			{
				CreationSkippedReason = UserCreationSkippedReason.UserLimitExceeded,
			};
		}

		var serverUser = new ServerUser
		{
			UserType = user.UserType,
			UserKey = user.UserKey,
			IsEnabled = _userProvider.UserCanBeAutomaticallyAddedAsEnabled,
		};

		// The very first user is always enabled, whatever the provider allows, and gets the
		// default admin password hashed with a fresh salt.
		if (userCount == 0)
		{
			serverUser.IsEnabled = true;
			serverUser.Password = StringHashing.HashWithNewSalt(_appSettings.DefaultAdminPassword);
		}

		serverUser.Merge(user.UserDetails);

		var validationResult = serverUser.Validate();
		// An invalid user throws instead of returning a skipped result.
		if (!validationResult.IsValid)
			throw new ServerUserValidationException($"Account creation failed.\n{validationResult.GetSummary()}", validationResult);

		var createUserResult = await _userDatabase.TryCreateAsync(serverUser).ConfigureAwait(false);
		if (createUserResult is not CreationResult.Success)
		{
			return new(null, UserUpdateType.None, IsNewUser: false)
			{
				CreationSkippedReason = UserCreationSkippedReason.CreateUserFailed
			};
		}

		// A newly created user is reported with UserUpdateType.None and IsNewUser set to true.
		return new GetOrCreateUserResult(serverUser, UserUpdateType.None, IsNewUser: true);
	}

	public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
	{
		using var profiling = Profiler.Task();

		// A reset needs both a secret and a date.
		if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
			throw new ArgumentException("ForgetPassword arguments are missing.");

		var query = UserDatabaseQuery.All
			.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
		var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
		var serverUser = users.SingleOrDefault();
		// A missing user, or one whose LockSecret is set, gets no reset and the method returns
		// null.
		if (serverUser == null || !string.IsNullOrEmpty(serverUser.LockSecret))
		{
			return null;
		}

		// The reset secret is encrypted before it is stored on the user.
		serverUser = serverUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret!), manicTimeUser.PasswordResetDate.Value);
		return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
	}
}
