/*
 * Reconciles stored server users with Windows accounts, and also deletes and counts user records.
 * The first pass takes users marked Recognized, matches them against the accounts returned by the
 * Windows user finder while ignoring case, and copies e-mail and names onto each matched record.
 * The second pass walks unregistered users by lowercased name. For each one it either links a
 * Recognized user of the same name to the domain controller, or frees the name by appending user
 * ids: first to a stored user already holding the name, then to the unregistered user. Both passes
 * save each user as soon as it changes, so an interrupted run keeps its earlier changes.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Extensions;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Providers;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TeamDatabase teamDatabase,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService,
    PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger,
    TokenGenerator tokenGenerator,
    IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings,
    NotificationService notificationService,
    IServiceProvider serviceProvider,
    TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,
    AssignmentUpdaterFactory assignmentUpdaterFactory,
    TimeProvider timeProvider,
    LockManager lockManager,
    UserProvider userProvider,
    IOptions<ServerAppSettings> appSettings)
    : IUserService
{
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase = teamDatabase;
    private readonly LeaveService _leaveService = leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
    private readonly ITimelineService _timelineService = timelineService;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly ILogger<UserService> _logger = logger;
    private readonly TokenGenerator _tokenGenerator = tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly NotificationService _notificationService = notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly LockManager _lockManager = lockManager;
    private readonly UserProvider _userProvider = userProvider;
    /// <summary>
    /// The options value is read once at construction and kept for the lifetime of this instance.
    /// </summary>
    private readonly ServerAppSettings _appSettings = appSettings.Value;
    /// <summary>
    /// This is resolved from the provider at construction time. GetRequiredService throws if
    /// LicenseStatusProvider is not registered, so creating a UserService fails in that case.
    /// </summary>
    private readonly LicenseStatusProvider _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();

    public bool CanEditUsers => true;

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    /// <summary>
    /// Deletes record about user, does not delete timelines and leaves
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    /// <summary>
    /// Counts every user, archived ones included.
    /// </summary>
    private async Task<int> GetUserCountAsync() => (await _userDatabase.GetAsync(UserDatabaseQuery.All, CancellationToken.None).ConfigureAwait(false)).Length;

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Use ConcurrentDictionary for thread-safe operations
        var userCache = new ConcurrentDictionary<string, WindowsUserInfo>();

        // The list is materialised once so the caller's enumerable is not re-evaluated across the
        // awaits below. Only Recognized users are updated; all others are ignored.
        var recognizedUsers = users.Where(u => u.UserSource == UserSource.Recognized).ToList();

#pragma warning disable CA1416
        var windowsUsers = await _windowsUserFinder.GetUsersAsync(cancellationToken);

        // Populate cache with found users
        foreach (var windowsUser in windowsUsers)
        {
            // Keys are lowercased so that matching ignores case. If two accounts share a
            // lowercased login name, the later one overwrites the earlier.
            userCache[windowsUser.LoginName.ToLowerInvariant()] = windowsUser;
        }
#pragma warning restore CA1416
        
        // Process users sequentially to avoid DbContext concurrency issues
        foreach (var user in recognizedUsers)
        {
            // Cancellation ends the loop without throwing. Users saved before that point keep
            // their new details.
            if (cancellationToken.IsCancellationRequested) break;
            
            // For example, a stored user "Admin" matches the account "admin". Users with no
            // matching account are left unchanged and are not saved.
            if (userCache.TryGetValue(user.Username.ToLowerInvariant(), out var usrInfo))
            {
                // The caller's objects are changed in place. Values are copied unconditionally, so
                // a null or empty field on the account replaces the stored value.
                user.Email = usrInfo.Email;
                user.FirstName = usrInfo.FirstName;
                user.LastName = usrInfo.LastName;
                await _userDatabase.SaveAsync(user, cancellationToken);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        // Three indexes are built, each keyed by lowercased name: the unregistered users to
        // process, the Recognized users that may claim a name, and all users, which are checked
        // for clashes.
        var notRegisteredUsers = await _userDatabase.GetUsersByUserSourceAsync(UserSource.NotRegistered, cancellationToken);
        var notRegisteredUserByUserName = IndexByUserName(notRegisteredUsers);
        var userModifiedByDomainControler = IndexByUserName(await _userDatabase.GetUsersByUserSourceAsync(UserSource.Recognized, cancellationToken));
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken);
        var usersByName = IndexByUserName(users);

        foreach ((var userName, var user) in notRegisteredUserByUserName)
        {
            
            var resolved = false;
            // Every branch ends in break except the clash branch. That branch removes the clashing
            // key before continue, so for any one user the loop runs at most twice.
            while (!resolved)
            {
                // A Recognized user with the same name takes precedence. That user is linked to
                // the domain controller, and the unregistered user keeps its name.
                if (userModifiedByDomainControler.TryGetValue(userName, out var foundUser))
                {
                    string ToString() => $"#{foundUser.UserId}, {foundUser.Username}, {foundUser.UserSource}";
                    // A user that is already linked is not saved again, so repeated runs leave it
                    // untouched.
                    if (foundUser.ModifiedBy == DefaultUsers.DomainControlerId)
                    {
                        // found user is already linked to domain controller
                        _logger.LogInformationMessage($"Not linked, already modified by domain controller id: {ToString()}");
                        break;
                    }
                    foundUser.ModifiedBy = DefaultUsers.DomainControlerId;
                    await _userDatabase.SaveAsync(foundUser, cancellationToken);
                    _logger.LogInformationMessage($"Linked {ToString()} with domain controller id ");
                    break;
                }
                
                // The lowercased key is used here, so an unregistered "Bob" with id 7 becomes
                // "bob-7".
                var resolvedName = $"{userName}-{user.UserId}";
                // If any stored user holds the name, that user is renamed first, keeping its own
                // casing; for example, id 3 "Bob" becomes "Bob-3". The next pass then renames the
                // unregistered user.
                if (usersByName.TryGetValue(userName, out var duplicateUser))
                {
                    _logger.LogInformationMessage($"Duplicate user: {userName}, cannot rename, renaming {duplicateUser.Username} to {duplicateUser.Username}-{duplicateUser.UserId}");
                    var uniqueUserName = $"{duplicateUser.Username}-{duplicateUser.UserId}";
                    duplicateUser.Username = uniqueUserName;
                    // The index is kept in step with the saved name so that the next pass finds no
                    // clash. The new key keeps its original casing, unlike the other keys.
                    usersByName.Remove(userName);
                    usersByName[uniqueUserName] = duplicateUser;
                    await _userDatabase.SaveAsync(duplicateUser, cancellationToken);
                    continue;
                }

                _logger.LogInformationMessage($"Renaming {userName} to {resolvedName}");
                // RenameAsync is called without the cancellation token, and the loop ends after
                // it.
                await _userDatabase.RenameAsync(user.UserId, resolvedName);
                break;
            }
        }

        // Names are lowercased before indexing; of users whose names differ only by case, the
        // first in the array is kept.
        Dictionary<string, ServerUser> IndexByUserName(ServerUser[] users) => users
            .SelectWithErrorHandling(x => (UserName: x.Username.ToLowerInvariant(), user: x))
            .DistinctBy(t => t.UserName)
            .ToDictionary(t => t.UserName, t => t.user);
    }
}
