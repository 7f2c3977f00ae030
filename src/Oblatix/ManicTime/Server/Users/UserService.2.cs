/*
 * Builds a user source by forwarding the given name, password, token and secrets into a new
 * ManicTimeUser.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Only username is required; every other argument defaults to null and is passed on unchanged.
    /// </summary>
    public IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null, string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null) =>
        new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
}
