/*
 * Convenience wrapper that asks the user service for the operations allowed on one user from the
 * perspective of currentUserId, and returns that user's set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId,  CancellationToken cancellationToken = default)
        {
            var allowedUserDictionary = await userService.GetAllowedOperationsAsync(currentUserId, new[] { user }, cancellationToken).ConfigureAwait(false);
            // Single throws unless the returned dictionary holds exactly one entry.
            return allowedUserDictionary.Single().Value;
        }
    }
}
