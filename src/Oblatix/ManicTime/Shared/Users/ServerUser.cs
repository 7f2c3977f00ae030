using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Validation;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user record. Setters change it in place; every other change returns a changed copy, which is
/// what the caller saves.
/// </summary>
public class ServerUser
{
    public int UserId { get; set; }
    public string UserType { get; set; } = "";
    public string UserKey { get; set; } = "";
    public string Username { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool IsEnabled { get; set; }
    public string? Password { get; set; }
    public string? Token { get; set; }
    public string? CookieSecret { get; set; }

    /// <summary>
    /// Set while the user is locked (invited, or locked later) until unlocked with this secret.
    /// </summary>
    public string? LockSecret { get; set; }

    public string? PasswordResetSecret { get; set; }
    public DateTime? PasswordResetDate { get; set; }
    public string? MailError { get; set; }
    public int? PrimaryTeamId { get; set; }
    public int? ModifiedBy { get; set; }
    public string? ManicTimeAccountSid { get; set; }

    /// <summary>
    /// Archived users do not count against the licence's user limit and cannot sign in.
    /// </summary>
    public bool Archived { get; set; }

    /// <summary>
    /// Marked as deleted; the record goes once everything tied to the user is removed.
    /// </summary>
    public bool Deleted { get; set; }

    [JsonIgnore]
    public AuthenticationType AuthenticationType => UserType == "Windows" ? AuthenticationType.Windows : AuthenticationType.ManicTime;

    /// <summary>
    /// Windows users are recognized by the directory; the others are not registered there.
    /// </summary>
    [JsonIgnore]
    public UserSource UserSource => UserType == "Windows" ? UserSource.Recognized : UserSource.NotRegistered;

    public static ServerUser CreateNew(string userType, string userKey, string username, string? name, string? email = null, string? lockSecret = null) =>
        new() { UserType = userType, UserKey = userKey, Username = username, DisplayName = name, Email = email, LockSecret = lockSecret, IsEnabled = true };

    /// <summary>
    /// A null email keeps the current one.
    /// </summary>
    public ServerUser Update(string username, string? newName, string newUserKey, string? email = null) =>
        With(a => { a.Username = username; a.DisplayName = newName; a.UserKey = newUserKey; a.Email = email ?? Email; });

    /// <summary>
    /// Sets new credentials and ends a pending password reset.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        With(a => { a.Password = password; a.Token = token; a.CookieSecret = cookieSecret; a.PasswordResetSecret = null; a.PasswordResetDate = null; });

    /// <summary>
    /// Sets new credentials; a pending password reset stays.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        With(a => { a.Password = password; a.Token = token; a.CookieSecret = cookieSecret; });

    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        With(a => { a.Password = password; a.Token = token; a.CookieSecret = cookieSecret; a.LockSecret = null; });

    public ServerUser Lock(string lockSecret) => With(a => a.LockSecret = lockSecret);

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        With(a => { a.PasswordResetSecret = passwordResetSecret; a.PasswordResetDate = passwordResetDate; });

    public ServerUser RemoveResetPassword() => With(a => { a.PasswordResetSecret = null; a.PasswordResetDate = null; });

    public ServerUser SetMailError(string mailError) => With(a => a.MailError = mailError);

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => With(a => a.PrimaryTeamId = primaryTeamId);

    public ServerUser Archive() => With(a => a.Archived = true);

    /// <summary>
    /// A deactivated user is disabled and archived, so it neither signs in nor takes a licence.
    /// </summary>
    public ServerUser Deactivate() => With(a => { a.IsEnabled = false; a.Archived = true; });

    public ServerUser Delete() => With(a => a.Deleted = true);

    /// <summary>
    /// Takes the details that are given; missing ones keep their values.
    /// </summary>
    public void Merge(UserDetails userDetails)
    {
        DisplayName = userDetails.Name ?? DisplayName;
        Email = userDetails.Email ?? Email;
        Username = userDetails.Username ?? Username;
    }

    public ValidationResult Validate() => new(new[]
    {
        string.IsNullOrEmpty(UserType) ? "User type is missing." : null,
        string.IsNullOrEmpty(UserKey) ? "User key is missing." : null,
        string.IsNullOrEmpty(Username) ? "Username is missing." : null,
    }.OfType<string>().ToArray());

    private ServerUser With(Action<ServerUser> change)
    {
        var copy = (ServerUser)MemberwiseClone();
        change(copy);
        return copy;
    }
}

public enum AuthenticationType
{
    ManicTime,
    Windows,
}

public enum UserSource
{
    NotRegistered,
    Recognized,
}

public static class DefaultUsers
{
    /// <summary>
    /// ModifiedBy of a user linked with the domain controller.
    /// </summary>
    public const int DomainControlerId = -1;
}
