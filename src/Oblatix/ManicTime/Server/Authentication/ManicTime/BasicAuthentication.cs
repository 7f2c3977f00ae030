/*
 * Registers the password and token services and signs users in with HTTP Basic credentials. The
 * header is decoded into a name and a password. The user is then looked up by the user source made
 * from the name, checked and verified. On success the request gets a claims principal and a
 * UserContext holding the user's allowed operations and settings scope.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// The services of the user-and-password sign-in.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        // One instance serves all three interfaces, so a consumer of any of them gets the same
        // object.
        builder.RegisterType<UserContextAccessor>().As<IAuthorizationTokenAccessor, IUserAccessor, IUserContextScopeFactory>().SingleInstance();
    }
}

/// <summary>
/// HTTP Basic sign-in of user-and-password users. While the user database holds no user, the
/// sign-in goes through UserService.GetOrCreateAsync, so the first sign-in creates the first user;
/// any other unknown name is refused. Locked, archived and deleted users are refused.
/// </summary>
public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    UserService userService,
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher,
    ServerRoleDatabase serverRoleDatabase)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Basic";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing or unparsable header, another scheme or a bare "Basic" gives NoResult rather
        // than Fail, so anonymous endpoints still run; the scheme match is case-sensitive.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName || header.Parameter == null)
            return AuthenticateResult.NoResult();

        string[] credentials;
        try
        {
            // Split with count 2 cuts only at the first colon, so a password may hold colons:
            // "ann:a:b" gives "ann" and "a:b". Bad Base64 throws FormatException.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Invalid authorization header");
        }

        // No colon leaves one part; an empty name is refused, but an empty password goes on to
        // verification.
        if (credentials.Length != 2 || credentials[0].Length == 0)
            return AuthenticateResult.Fail("Invalid authorization header");

        var userSource = userService.CreateUserSource(credentials[0]);
        var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), Context.RequestAborted)).SingleOrDefault();
        // GetAllUsersAsync skips users marked as deleted, so a database holding only such users
        // still counts as empty here.
        if (user == null && (await userDatabase.GetAllUsersAsync(Context.RequestAborted)).Length == 0)
            user = (await userService.GetOrCreateAsync(userSource, Context.RequestAborted)).ServerUser;
        // Every refusal gives the same message, so a caller cannot tell a wrong password from an
        // unknown or blocked user.
        if (user == null || user.LockSecret != null || user.Archived || user.Deleted || !passwordHasher.VerifyPassword(user.Password, credentials[1]))
            return AuthenticateResult.Fail("Invalid user name or password");

        var token = new AuthorizationToken(await serverRoleDatabase.GetOperationsAsync(user.UserId, Context.RequestAborted));
        // Kept in the request items under typeof(UserContext) for the rest of this request.
        Context.Items[typeof(UserContext)] = new UserContext(user, token, SettingsScopes.User(user.UserId));
        // Giving the identity an authentication type makes IsAuthenticated true.
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // Sets the header before the base challenge answers 401, so browsers prompt for
        // credentials.
        Response.Headers.WWWAuthenticate = SchemeName;
        return base.HandleChallengeAsync(properties);
    }
}
