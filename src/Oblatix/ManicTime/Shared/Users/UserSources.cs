using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a signing-in user comes from: its type and key find its record.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string? Username { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// Details a user source knows about its user; null ones are unknown.
/// </summary>
public record UserDetails(string? Name, string? Email, string? Username = null);

/// <summary>
/// A user signing in with user name and password; the key is the lower-cased user name.
/// </summary>
public class ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret, string? lockSecret, string? passwordResetSecret) : IUserSource
{
    public string UserType => "ManicTime";

    public string UserKey => Username.ToLowerInvariant();

    public string Username { get; } = username;

    public string? DisplayName { get; } = displayName;

    public string? Password { get; } = password;

    public string? Token { get; } = token;

    public string? CookieSecret { get; } = cookieSecret;

    public string? LockSecret { get; } = lockSecret;

    public string? PasswordResetSecret { get; } = passwordResetSecret;

    public DateTime? PasswordResetDate { get; set; }

    /// <summary>
    /// The user name of these users is their e-mail address.
    /// </summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName ?? Username, ValidateEmail() ? Username : null));
}

public record WindowsUserInfo(string LoginName, string? Email, string? FirstName, string? LastName);

public class UserNotFoundException() : Exception("User not found.");
