// Stand-in for the Windows directory (Active Directory), which machines other than Windows lack.
// It answers from directory.json in the data folder: a list of accounts, each with its SID, login
// name (DOMAIN\name), display name, e-mail, first and last name. The start registers it as the
// IWindowsUserFinder where WindowsUserFinder cannot run.
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public record DirectoryAccount(string Sid, string LoginName, string? DisplayName, string? Email, string? FirstName, string? LastName);

public class DirectoryStandIn(IGlobalAppSettingsSnapshot settings) : IWindowsUserFinder
{
    private readonly JsonFile<List<DirectoryAccount>> _accounts = new(settings.DataDir(), "directory.json");

    /// <summary>
    /// Finds by login name, by the name without its domain, or by e-mail, ignoring case.
    /// </summary>
    public WindowsUser? Find(string username) => Create(_accounts.Read().FirstOrDefault(a =>
        a.LoginName.Equals(username, StringComparison.OrdinalIgnoreCase)
        || a.LoginName.Split('\\')[^1].Equals(username, StringComparison.OrdinalIgnoreCase)
        || string.Equals(a.Email, username, StringComparison.OrdinalIgnoreCase)));

    public WindowsUser? FindBySecurityId(string securityIdentifier) =>
        Create(_accounts.Read().FirstOrDefault(a => a.Sid.Equals(securityIdentifier, StringComparison.OrdinalIgnoreCase)));

    public Task<IEnumerable<WindowsUserInfo>> GetUsersAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_accounts.Read().Select(a => new WindowsUserInfo(a.LoginName, a.Email, a.FirstName, a.LastName)));

    private WindowsUser? Create(DirectoryAccount? account) =>
        account == null ? null : new WindowsUser(account.Sid, account.LoginName, GetUserDetailsAsync);

    private Task<UserDetails>? GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        var account = _accounts.Read().FirstOrDefault(a => a.Sid.Equals(securityIdentifier, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(account == null ? null! : new UserDetails(account.DisplayName, account.Email));
    }
}
