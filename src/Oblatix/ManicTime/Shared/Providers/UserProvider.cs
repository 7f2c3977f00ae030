using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Providers;

/// <summary>
/// What a user source tells about a user about to be created.
/// </summary>
public record ProvidedUser(string UserType, string UserKey, UserDetails UserDetails);

public class UserProvider
{
    public bool UserCanBeAutomaticallyAddedAsEnabled => true;

    /// <summary>
    /// Null for a source without a user key; otherwise the source's details, with its user name.
    /// </summary>
    public async Task<ProvidedUser?> GetUserDetailsAsync(IUserSource userSource)
    {
        if (string.IsNullOrEmpty(userSource.UserKey))
            return null;

        var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);
        return new(userSource.UserType, userSource.UserKey, (userDetails ?? new UserDetails(userSource.Username, null)) with { Username = userSource.Username });
    }
}
