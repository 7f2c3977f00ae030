using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Diagnostics;
using Oblatix.ManicTime.Server.ExceptionHandling;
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
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.RefControl;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Tracking;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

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
    TimeProvider timeProvider)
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
    /// <summary>
    /// Resolved from the container once, at construction, rather than injected as a parameter.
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

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // Deleted-user references only exist across tenants, so single-tenant servers return
        // without touching the database.
        if (!_multitenancySettings.MultitenancyEnabled) return;

        var allClients = await _multitenancySettings.GetAllClients(cancellationToken);
        var deletedUsers = (await _userDatabase.GetAllAsync(cancellationToken))
            .Where(x => x.IsDeleted)
            .ToArray();

        foreach (var deletedUser in deletedUsers)
        {
            foreach (var client in allClients)
            {
                // A fresh scope per client, with SelectedClientId set, makes the database calls
                // below act on that tenant. The scope is disposed before the next client is
                // selected.
                using var userContextScope = _userContextScopeFactory.CreateUserContextScope();
                userContextScope.UserContext.SelectedClientId = client.Id;

                // Runs once per stored mapping, but each call replaces the user's whole Clockify
                // mapping list with an empty one. A user with no mappings gets no call at all.
                foreach (var cm in deletedUser.ClockifyMappings)
                {
                    try
                    {
                        await userDatabase.UpdateClockifyMappingsAsync(deletedUser.Id, [], cancellationToken);
                    }
                    catch (Exception e)
                    {
                        // A failure is logged and the remaining lists and clients are still
                        // processed, so one bad tenant does not stop the sweep.
                        _logger.LogWarningMessage($"Could not delete clockify mapping {cm.Id}", e);
                    }
                }

                // Same pattern as above: the federation details list is cleared as a whole, once
                // per stored ActivityPub URI.
                foreach (var apm in deletedUser.ActivityPubURIs)
                {
                    try
                    {
                        await userDatabase.UpdateFederationDetailsAsync(deletedUser.Id, [], cancellationToken);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarningMessage($"Could not delete activity pub uri {apm.Id}", e);
                    }
                }

                // Same pattern again for app mappings. An empty deletedUser.AppMappings skips the
                // update.
                foreach (var am in deletedUser.AppMappings)
                {
                    try
                    {
                        await userDatabase.UpdateAppMappingsAsync(deletedUser.Id, [], cancellationToken);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarningMessage($"Could not delete app mapping {am.Id}", e);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Directory lookups only exist on Windows, so callers must guard this with a platform check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Use ConcurrentDictionary for thread-safe operations
        var userCache = new ConcurrentDictionary<string, WindowsUserInfo>();

        var recognizedUsers = users.Where(u => u.UserSource == UserSource.Recognized).ToList();

#pragma warning disable CA1416
        var windowsUsers = await _windowsUserFinder.GetUsersAsync(cancellationToken);

        // Populate cache with found users
        foreach (var windowsUser in windowsUsers)
        {
            // Keys are lowercased with the invariant culture so the lookup below ignores case. If
            // two login names differ only by case, the later one overwrites the earlier.
            userCache[windowsUser.LoginName.ToLowerInvariant()] = windowsUser;
        }
#pragma warning restore CA1416
        
        // Process users sequentially to avoid DbContext concurrency issues
        foreach (var user in recognizedUsers)
        {
            // Cancellation stops quietly without throwing. Users already written stay updated.
            if (cancellationToken.IsCancellationRequested) break;
            
            // Only users whose lowercased name matches a directory login get overwritten. The
            // others keep their current e-mail and names.
            if (userCache.TryGetValue(user.UserName.ToLowerInvariant(), out var usrInfo))
            {
                user.Email = usrInfo.Email;
                user.FirstName = usrInfo.FirstName;
                user.LastName = usrInfo.LastName;
                await _userDatabase.UpdateAsync(user, cancellationToken);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var notRegisteredUsers = await _userDatabase.GetUsersByUserSourceAsync(UserSource.NotRegistered, cancellationToken);
        var notRegisteredUserByUserName = IndexByUserName(notRegisteredUsers);
        var userModifiedByDomainControler = IndexByUserName(await _userDatabase.GetUsersByUserSourceAsync(UserSource.Recognized, cancellationToken));
        var users = await _userDatabase.GetAllAsync(cancellationToken);
        var usersByName = IndexByUserName(users);

        // Each not-registered name is resolved in one of three ways: link an existing recognized
        // user, move a clashing user out of the way and retry, or rename the not-registered user
        // itself.
        foreach ((var userName, var user) in notRegisteredUserByUserName)
        {
            
            var resolved = false;
            while (!resolved)
            {
                // A recognized user with the same name wins. It is marked as modified by the
                // domain controller and the not-registered user is left unrenamed.
                if (userModifiedByDomainControler.TryGetValue(userName, out var foundUser))
                {
                    // This local function hides object.ToString inside this block. It only formats
                    // the found user for the log lines.
                    string ToString() => $"#{foundUser.Id}, {foundUser.UserName}, {foundUser.UserSource}";
                    // Already linked, so nothing is written.
                    if (foundUser.ModifiedBy == DefaultUsers.DomainControlerId)
                    {
                        // found user is already linked to domain controller
                        _logger.LogInformationMessage($"Not linked, already modified by domain controller id: {ToString()}");
                        break;
                    }
                    foundUser.ModifiedBy = DefaultUsers.DomainControlerId;
                    await _userDatabase.UpdateAsync(foundUser, cancellationToken);
                    _logger.LogInformationMessage($"Linked {ToString()} with domain controller id ");
                    break;
                }
                
                // Example: user "alice" with Id 7 becomes "alice-7". Appending the Id keeps the
                // result unique among users with that base name.
                var resolvedName = $"{userName}-{user.Id}";
                if (usersByName.TryGetValue(userName, out var duplicateUser))
                {
                    _logger.LogInformationMessage($"Duplicate user: {userName}, cannot rename, renaming {duplicateUser.UserName} to {duplicateUser.UserName}-{duplicateUser.Id}");
                    var uniqueUserName = $"{duplicateUser.UserName}-{duplicateUser.Id}";
                    duplicateUser.UserName = uniqueUserName;
                    // The clashing user is re-keyed under its new name, so the next pass of the
                    // while loop no longer finds a clash for userName and falls through to the
                    // rename.
                    usersByName.Remove(userName);
                    usersByName[uniqueUserName] = duplicateUser;
                    await _userDatabase.UpdateAsync(duplicateUser, cancellationToken);
                    // Loops back to re-check both indexes against the updated usersByName.
                    continue;
                }

                _logger.LogInformationMessage($"Renaming {userName} to {resolvedName}");
                await _userDatabase.RenameAsync(user.Id, resolvedName);
                break;
            }
        }

        // Names are lowercased before indexing, so ToDictionary throws ArgumentException if two
        // users in the array differ only by case.
        Dictionary<string, ServerUser> IndexByUserName(ServerUser[] users) => users
            .SelectWithErrorHandling(x => (UserName: x.UserName.ToLowerInvariant(), user: x))
            .ToDictionary(t => t.UserName, t => t.user);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var results = new List<ServerUser>();
        // Materialized once so the caller's sequence is enumerated a single time.
        var userSourcesList = userSources.ToList();
        
        foreach (var userSource in userSourcesList)
        {
            var result = await GetOrCreateUserAsync(userSource, cancellationToken);
            // Entries that produce no user are dropped. The result keeps input order but can be
            // shorter than the input.
            if (result.User != null)
            {
                results.Add(result.User);
            }
        }
        
        return results.ToArray();
    }

    /// <summary>
    /// Gets user from database, throws exception if the user is not found
    /// </summary>
    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken) => await GetUser(userSource);

    /// <summary>
    /// Gets user from database, throws exception if the user is not found
    /// </summary>
    private async Task<ServerUser> GetUser(IUserSource userSource, string? password = null)
    {
        var user = await _userDatabase.FindUser(userSource, password);
        if (user == null)
        {
            // Callers get a network fault rather than null, so every caller of GetUser can assume
            // a non-null user.
            throw new NetworkFaultException(NetworkFaults.UserNotFound);
        }
        return user;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        // Only NotRegistered users may be created here. Every other source throws before anything
        // is written.
        if (manicTimeUser.UserSource != UserSource.NotRegistered)
        {
            throw new NotSupportedException($"Manual creation of users with {nameof(IUserSource)} {nameof(IUserSource.UserSource)} {manicTimeUser.UserSource} not supported");
        }

        return await _userDatabase.CreateAsync(manicTimeUser.UserName);
    }


    /// <summary>
    /// <para>Use unlock if you need to unlock user even if the user was not properly synchronized yet.</para>
    /// </summary>
    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var foundUser = await GetUser(user);
        // Already unlocked: returned as is, with no write and no password hash check.
        if (!foundUser.IsLocked) return foundUser;
        await _userDatabase.UnlockAsync(foundUser.Id, cancellationToken);
        // Re-read after the unlock so the returned object reflects the stored state rather than
        // the stale copy.
        var unlockedUser = await _userDatabase.GetAsync(foundUser.Id, cancellationToken) ?? throw new InvalidOperationException("wtf");
        // The password hash is ensured only on an actual unlock, on the freshly read user.
        await _passwordHasher.EnsurePasswordHash(unlockedUser, cancellationToken);
        return unlockedUser;
    }
    
    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var foundUser = await GetUser(user);
        // Already locked: returned without a write.
        if (foundUser.IsLocked) return foundUser;
        await _userDatabase.LockAsync(foundUser.Id, cancellationToken);
        var lockedUser = await _userDatabase.GetAsync(foundUser.Id, cancellationToken) ?? throw new InvalidOperationException("wtf");
        return lockedUser;
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        // A null primaryTeamId is passed straight through to the database call. The user is
        // re-read afterwards so the returned object shows the stored team.
        await _userDatabase.SetPrimaryTeamAsync(userId, primaryTeamId);
        var lockedUser = await _userDatabase.GetAsync(userId, cancellationToken) ?? throw new InvalidOperationException("wtf");
        return lockedUser;
    }
}
