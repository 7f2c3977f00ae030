/*
 * Changes a user's email, checks whether one user may perform an operation on another, creates
 * local users and deactivates users. Every method loads or saves through the shared _userDatabase.
 * User creation and permission checks both depend on IsUserCountBelowLicenseLimitAsync, so
 * reaching the licence limit affects what is allowed and how new users are stored.
 */
using Autofac.Features.OwnedInstances;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task ChangeUserEmailAsync(
			int userId,
			string email,
			CancellationToken cancellationToken
		)
		{
			using (Profiler.Task(nameof(UserService) + "." + nameof(ChangeUserEmailAsync), null )) {
				var users = await _userDatabase
					.GetAsync(UserDatabaseQuery.All.WithUserIds( userId ), cancellationToken)
					.ConfigureAwait(false);
				var user = users.SingleOrDefault();
				if (user == null) {
					throw new NotFoundException( $"User with id {userId} could not be found." );
				}
				// For ManicTime users, both the username and the user key are set to the new
				// email. For Windows users, the username and key are kept and only the email
				// changes. Any other user type throws.
				user = user.UserType switch {
					nameof(AuthenticationMethods.ManicTime) => user.Update( email, user.DisplayName, email ),
					nameof(AuthenticationMethods.Windows) => user.Update( user.Username, user.DisplayName, user.UserKey, email ),
					_ => throw new UserNotFoundException()
				};
				// Only a user who already has a password gets ResetPasswordHard, given the current
				// password and two freshly generated tokens passed through
				// TripleDesCipher.Encrypt.
				if (user.Password != null) {
					user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
				}
				// CancellationToken.None means that once this point is reached, the caller's token
				// cannot stop the save.
				await _userDatabase.SaveAsync( user, CancellationToken.None ).ConfigureAwait(false);
				_logger.LogInformation( $"User updated: {user.UserId},{user.UserKey},{user.Username}" );
			}
		}

		/// <inheritdoc />
		public async Task<bool> CheckPermission(
			int currentUserId,
			ServerUser user,
			ServerUserOperation serverUserOperation,
			CancellationToken cancellationToken
		)
		{
			string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

			// The licence count is queried on every call, so the answer reflects the current
			// number of users.
			bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync( cancellationToken ).ConfigureAwait( false );
			var usersOperationBuilder = new UsersAllowedOperationsBuilder( new UserAllowedOperationsBuilder( authenticationType, currentUserId, isUserCountBelowLicenseLimit ) );
			return usersOperationBuilder.GetFor( user ).Contains( serverUserOperation );
		}

		public async Task<ServerUser> CreateUserAsync(
			IUserSource manicTimeUser,
			CancellationToken cancellationToken
		)
		{
			using (Profiler.Task( nameof( UserService ) + "." + nameof( CreateUserAsync ), null )) {
				// The cast throws InvalidCastException if the source is not a ManicTimeUser.
				var user = (ManicTimeUser) manicTimeUser;
				if (string.IsNullOrEmpty( user.LockSecret ) || string.IsNullOrEmpty( user.Username ) || user.ValidateEmail() == false) {
					throw new System.ArgumentException( "CreateUser arguments are invalid or missing." );
				}
				var lockSecretString = TripleDesCipher.Encrypt( user.LockSecret );

				var isLicensedUser = await IsUserCountBelowLicenseLimitAsync( cancellationToken )
					.ConfigureAwait( false );

				var serverUser = ServerUser.CreateNew(
					nameof( AuthenticationMethods.ManicTime ),
					user.UserKey,
					user.Username,
					user.DisplayName,
					lockSecret: lockSecretString
				);
				// Once the licence limit is reached, the user is still created, but it is stored
				// archived.
				if (isLicensedUser == false) {
					serverUser = serverUser.Archive();
				}

				// The instance returned by SaveAsync is the one given back, not the locally built
				// one.
				serverUser = await _userDatabase.SaveAsync( serverUser, cancellationToken ).ConfigureAwait( false );

				return serverUser;
			}
		}

		public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
		{
			// The lookup uses user type and key, not id. SingleOrDefault throws if several users
			// match, and yields null when none do.
			var users =
				await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
						cancellationToken)
					.ConfigureAwait(false);

			var user = users.SingleOrDefault();

			if (user is null) {
				return null;
			}

			user = user.Deactivate();
			user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

			return user;
		}
	}
}
