/*
 * Decides which server users the current user may see, either among all users or within a given
 * list of user ids; GetAllUsersVisibleToCurrentUserAsync passes null to mean no restriction. The
 * decision passes through early exits: empty input, multitenancy, and a request for the current
 * user alone. After that, users are loaded from the database and either all returned, when the
 * token allows viewing users, or narrowed to the current user plus the team members the current
 * user is authorized for.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
    public class VisibleUsersChecker
    {
        private readonly IUserAccessor _userAccessor;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly TeamMembersChecker _teamMembersChecker;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public VisibleUsersChecker(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IUserAccessor userAccessor,
            IUserDatabase userDatabase,
            IMultitenancySettings multitenancySettings,
            TeamMembersChecker teamMembersChecker)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _teamMembersChecker = teamMembersChecker;
        }

        public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
        {
            // An empty array returns an empty result without a database call. A null array skips
            // this check because the null-conditional yields null, not 0.
            if (userIdsToCheck?.Length == 0)
            {
                return Array.Empty<ServerUser>();
            }

            if (_multitenancySettings.Enabled)
            {
                // Under multitenancy, the current user is the only visible user. Null input, or a
                // list containing their id, returns just them; any other list returns an empty
                // array.
                return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? [_userAccessor.User] : Array.Empty<ServerUser>();
            }

            // A list holding only the current user's id, for example [7] when the current user is
            // 7, returns that user without a database call or a permission check.
            if (userIdsToCheck is [var singleUserId] && singleUserId == _userAccessor.User.UserId)
            {
                return [_userAccessor.User];
            }

            var users = userIdsToCheck == null ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

            // A token authorized for ViewUsers sees every loaded user, including everyone when the
            // input was null.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            {
                return users;
            }

            var otherTeamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
            // The current user's id is appended so they stay visible even if they are not among
            // the returned team members.
            var returnUserIds = otherTeamMembers.Select(x => x.UserId).Append(_userAccessor.User.UserId).ToHashSet();

            // Requested ids that the database did not return are simply absent from the result,
            // and the order follows the database result.
            return users.Where(x => returnUserIds.Contains(x.UserId)).ToArray();
        }
    }
}
