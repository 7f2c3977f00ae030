/*
 * Defines the operations a user may be granted and a token that answers whether one is granted.
 * Also declares the accessor interfaces and the UserContext record that carry the signed-in user,
 * token and settings scope.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    EditTimelines,
    EditScreenshotsSettings,
    CreateSetup,
    ViewUsers,
}

/// <summary>
/// The operations the signed-in user may do.
/// </summary>
public class AuthorizationToken(IEnumerable<Operation> operations)
{
    /// <summary>
    /// Copied into a set: duplicates collapse, lookups are constant time, and later changes to the
    /// source sequence have no effect.
    /// </summary>
    private readonly HashSet<Operation> _operations = [.. operations];

    /// <summary>
    /// Holds no operation, so every check on it fails.
    /// </summary>
    public static AuthorizationToken NotSet { get; } = new([]);

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes <paramref name="userContext"/> the current one until the result is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public record UserContext(ServerUser User, AuthorizationToken AuthorizationToken, SettingsScope SettingsScope);
