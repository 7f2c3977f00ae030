using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    /// <summary>
    /// Sets the new password of a user who asked for a reset, given its reset secret; null when the
    /// user or the secret does not match.
    /// </summary>
    Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the new password without a reset secret; null for an unknown user.
    /// </summary>
    Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    /// <summary>
    /// Renames users whose user names differ only by case, all but one.
    /// </summary>
    Task RenameDuplicateUsernames(CancellationToken cancellationToken);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the current user may do the operation with the user.
    /// </summary>
    Task<bool> CheckPermission(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken);
}

public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    Task<IEnumerable<WindowsUserInfo>> GetUsersAsync(CancellationToken cancellationToken);
}

public enum UserUpdateType
{
    None,
}

public enum UserCreationSkippedReason
{
    UserNotFound,
    UserLimitExceeded,
    CreateUserFailed,
}

/// <summary>
/// The user found or created, or null with the reason it was not created.
/// </summary>
public record GetOrCreateUserResult(ServerUser? ServerUser, UserUpdateType UpdateType, bool IsNewUser)
{
    public GetOrCreateUserResult(ServerUser serverUser, bool userWasCreated) : this(serverUser, UserUpdateType.None, userWasCreated)
    {
    }

    public UserCreationSkippedReason? CreationSkippedReason { get; init; }
}
