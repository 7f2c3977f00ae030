/*
 * Keeps server users as a list in a JSON file and answers queries by filtering it in memory.
 * UserDatabaseQuery is an immutable filter built up with with-expressions, and every read goes
 * through its Matches. Writes run inside one update of the file and keep each user type and key on
 * a single user. New users get the highest id plus one.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int[] userIds);

    Task<ServerUser[]> GetUsersByUserSourceAsync(UserSource userSource, CancellationToken cancellationToken);

    /// <summary>
    /// A user with UserId 0 is added under a new id; any other replaces the record with its id.
    /// Throws when another user holds the same type and key.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    /// <summary>
    /// Adds the user under a new id, set on the given instance, unless its type and key are taken.
    /// </summary>
    Task<CreationResult> TryCreateAsync(ServerUser user);

    Task RenameAsync(int userId, string newName);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

public enum CreationResult
{
    Success,
    AlreadyExists,
}

/// <summary>
/// All finds archived users but not those marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    /// <summary>
    /// On by default, so archived users are found unless a query turns this off.
    /// </summary>
    public bool IncludeArchived { get; init; } = true;

    /// <summary>
    /// Off by default, so users marked as deleted are skipped.
    /// </summary>
    public bool IncludeMarkedAsDeleted { get; init; }

    /// <summary>
    /// Null means any id; an empty array matches no user.
    /// </summary>
    public int[]? UserIds { get; init; }

    public (string UserType, string UserKey)? UserTypeAndKey { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserTypeAndKey = (userType, userKey) };

    /// <summary>
    /// Every filter must hold: with UserIds [3] and archived users excluded, an archived user 3 is
    /// left out.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (IncludeArchived || !user.Archived)
        && (IncludeMarkedAsDeleted || !user.Deleted)
        && (UserIds == null || UserIds.Contains(user.UserId))
        && (UserTypeAndKey == null || (user.UserType == UserTypeAndKey.Value.UserType && user.UserKey == UserTypeAndKey.Value.UserKey));
}

public class UserDatabase(IGlobalAppSettingsSnapshot settings) : IUserDatabase
{
    private readonly JsonFile<List<ServerUser>> _users = new(settings.DataDir(), "users.json");

    /// <summary>
    /// The whole file is read and filtered on every call.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(_users.Read().Where(query.Matches).ToArray());

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public async Task<ServerUser[]> GetUsersByUserSourceAsync(UserSource userSource, CancellationToken cancellationToken) =>
        (await GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.UserSource == userSource).ToArray();

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) => Task.FromResult(_users.Update(users =>
    {
        // Users with the same id are skipped, so saving a user again keeps its own type and key;
        // users marked as deleted still count as holders.
        if (users.Any(a => a.UserId != user.UserId && a.UserType == user.UserType && a.UserKey == user.UserKey))
            throw new InvalidOperationException($"Another user has the user type {user.UserType} and key {user.UserKey}.");
        if (user.UserId == 0)
            user.UserId = NextId(users);
        // A nonzero id not in the list is added under that id, not under a new one.
        var index = users.FindIndex(a => a.UserId == user.UserId);
        if (index < 0)
            users.Add(user);
        else
            users[index] = user;
        return user;
    }));

    public Task<CreationResult> TryCreateAsync(ServerUser user) => Task.FromResult(_users.Update(users =>
    {
        // Users marked as deleted count too, so their type and key cannot be taken here.
        if (users.Any(a => a.UserType == user.UserType && a.UserKey == user.UserKey))
            return CreationResult.AlreadyExists;
        // Any id already on the instance is overwritten.
        user.UserId = NextId(users);
        users.Add(user);
        return CreationResult.Success;
    }));

    public Task RenameAsync(int userId, string newName)
    {
        // Renames every user with that id; an unknown id changes nothing.
        _users.Update(users => users.Where(a => a.UserId == userId).ToList().ForEach(a => a.Username = newName));
        return Task.CompletedTask;
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Removes the record itself, unlike the Deleted mark that queries filter out.
        _users.Update(users => users.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Highest id plus one, or 1 when empty: ids 1 and 4 give 5, and removing user 5 frees id 5 for
    /// the next user.
    /// </summary>
    private static int NextId(List<ServerUser> users) => users.Count == 0 ? 1 : users.Max(a => a.UserId) + 1;
}
