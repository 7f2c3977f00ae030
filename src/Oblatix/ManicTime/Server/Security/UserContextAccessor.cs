using System.Reactive.Disposables;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The current user context: one made current by a scope, else the one the sign-in put on the
/// request. Without either, the token allows nothing.
/// </summary>
public class UserContextAccessor(IHttpContextAccessor httpContextAccessor) : IAuthorizationTokenAccessor, IUserAccessor, IUserContextScopeFactory
{
    private static readonly AsyncLocal<UserContext?> Scoped = new();

    public AuthorizationToken Token => Current?.AuthorizationToken ?? AuthorizationToken.NotSet;

    public ServerUser User => Current?.User ?? throw new InvalidOperationException("There is no current user.");

    private UserContext? Current => Scoped.Value ?? httpContextAccessor.HttpContext?.Items[typeof(UserContext)] as UserContext;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Scoped.Value;
        Scoped.Value = userContext;
        return Disposable.Create(() => Scoped.Value = previous);
    }
}
