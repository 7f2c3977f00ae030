/*
 * Drives UserService and related services against a fresh server per test. Covered are invitations
 * and licence limits, Windows directory users, locking, password resets, email and mail-error
 * changes, deletion cascades, allowed operations, duplicate username repair, directory detail
 * updates and user visibility. Users are built in two steps: InviteAsync creates a locked user
 * with the lock secret lock, and AddUserAsync unlocks that user with a password so it can sign in.
 * WriteDirectory replaces directory.json, which holds the accounts the Windows user finder returns
 * here, and SetGlobalAsync commits a single global setting. Most tests save a trial first, because
 * without a licence new users are created archived.
 */
using System.Net;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserServiceTests
{
    /// <summary>
    /// Passes the part of the address before @ as the second argument, and lock as the lock secret.
    /// </summary>
    private static async Task<ServerUser> InviteAsync(UserService users, string username) =>
        await users.CreateUserAsync(users.CreateUserSource(username, username.Split('@')[0], lockSecret: "lock"), default);

    private static async Task<ServerUser> AddUserAsync(UserService users, string username, string password = "pw")
    {
        await InviteAsync(users, username);
        // Unlocking must repeat the lock secret used by InviteAsync; a mismatch returns null, as a
        // later test shows.
        return await users.UnlockUserAsync(users.CreateUserSource(username, password: password, token: "t", cookieSecret: "c", lockSecret: "lock"), default);
    }

    private static async Task SetGlobalAsync(ServerFactory server, string key, object value)
    {
        using var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    /// <summary>
    /// The list is cleared first, so each call replaces the whole directory rather than adding to
    /// it.
    /// </summary>
    private static void WriteDirectory(ServerFactory server, params DirectoryAccount[] accounts) =>
        new JsonFile<List<DirectoryAccount>>(server.DataDir, "directory.json").Update(a => { a.Clear(); a.AddRange(accounts); });

    /// <summary>
    /// The directory account used by the Windows tests; its SID becomes the UserKey of the user
    /// created from it.
    /// </summary>
    private static readonly DirectoryAccount Alice = new("S-1-5-21-1001", @"DOMAIN\alice", "Alice Smith", "alice@example.com", "Alice", "Smith");

    [Fact]
    public async Task CreateUser_InvitesLockedUsers_ArchivedPastTheLicenceUserLimit()
    {
        using var server = new ServerFactory();
        var users = server.Get<UserService>();
        (await server.AdminClient().GetAsync("ui-api/license")).EnsureSuccessStatusCode();

        var withoutLicence = await InviteAsync(users, "ann@example.com");
        // Without a licence an invite still succeeds, but the user comes back archived.
        Assert.True(withoutLicence.Archived);
        // LockSecret is stored encrypted; TripleDesCipher.Decrypt gives back the plain text.
        Assert.Equal("lock", TripleDesCipher.Decrypt(withoutLicence.LockSecret!));

        await server.SaveTrialAsync();
        var invited = await InviteAsync(users, "Ben@example.com");
        // UserKey is the lowercased address, while Username keeps the case given.
        Assert.Equal(("ben@example.com", "Ben@example.com", false), (invited.UserKey, invited.Username, invited.Archived));
        // An invited user cannot sign in, not even with its lock secret as the password.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("ben@example.com", "lock").GetAsync("ui-api/license")).StatusCode);

        // A missing lock secret and a name that is not an email address both throw
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(users.CreateUserSource("cid@example.com"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(users.CreateUserSource("not an e-mail", lockSecret: "lock"), default));
    }

    [Fact]
    public async Task CreateUser_ForAnAddressThatHasAUser_FailsAndThatUserStillSignsIn()
    {
        using var server = new ServerFactory();
        var bob = await server.OtherUserClientAsync();
        var users = server.Get<UserService>();
        // Inviting a differently cased address of an existing user throws, and that user's client
        // still works afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => InviteAsync(users, "BOB@example.com"));
        (await bob.GetAsync("ui-api/license")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task CreateUser_ArchivesOnceTheTrialLimitIsReached()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        var created = new List<ServerUser>();
        for (var i = 0; i < 5; i++)
            created.Add(await InviteAsync(users, $"user{i}@example.com"));
        // The trial quantity is 5, and archiving starts with the fifth invite.
        Assert.Equal([false, false, false, false, true], created.Select(a => a.Archived));
    }

    [Fact]
    public async Task GetOrCreateUser_CreatesAutomaticUsersOnce_AndRefusesUnknownPasswordUsers()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        WriteDirectory(server, Alice, new("S-1-5-21-1002", @"DOMAIN\bob", "Bob Brown", null, "Bob", "Brown"));
        var users = server.Get<UserService>();
        var finder = server.Get<IWindowsUserFinder>();

        // Find matches the name case-insensitively. The new user gets UserType Windows, the SID as
        // its key, and its name, display name and email from the directory account.
        var created = await users.GetOrCreateUserAsync(finder.Find(@"domain\alice")!, default);
        Assert.True(created.IsNewUser);
        Assert.Equal(("Windows", "S-1-5-21-1001", @"DOMAIN\alice", "Alice Smith", "alice@example.com"),
            (created.ServerUser!.UserType, created.ServerUser.UserKey, created.ServerUser.Username, created.ServerUser.DisplayName, created.ServerUser.Email));
        var found = await users.GetOrCreateUserAsync(finder.FindBySecurityId("S-1-5-21-1001")!, default);
        // Looking up by SID finds the same user again, and IsNewUser is false.
        Assert.Equal((false, created.ServerUser.UserId), (found.IsNewUser, found.ServerUser!.UserId));

        // The batch call returns users in input order, creating the second directory user as
        // needed.
        var both = await users.GetOrCreateUsersAsync([finder.Find("alice")!, finder.Find("bob")!], default);
        Assert.Equal([@"DOMAIN\alice", @"DOMAIN\bob"], both.Select(a => a.Username));
        Assert.Equal(created.ServerUser.UserId, (await users.GetAsync(finder.Find("alice")!))!.UserId);
        // GetAsync only looks users up, so an unknown address gives null, while
        // GetOrCreateUserAsync throws UserNotFoundException for it.
        Assert.Null(await users.GetAsync(users.CreateUserSource("nobody@example.com")));

        await Assert.ThrowsAsync<UserNotFoundException>(() => users.GetOrCreateUserAsync(users.CreateUserSource("nobody@example.com"), default));
    }

    [Fact]
    public async Task GetOrCreate_GivesTheFirstUserTheDefaultPassword_UpToTheUserLimit()
    {
        // Sets the configuration value UserLimit to 2.
        using var server = new ServerFactory(null, ("UserLimit", "2"));
        var users = server.Get<UserService>();
        var hasher = server.Get<PasswordHasher>();

        var first = await users.GetOrCreateAsync(users.CreateUserSource("first@example.com"));
        Assert.True(first.IsNewUser);
        // Only the first user created gets a password, the hash of admin.
        Assert.True(hasher.VerifyPassword(first.ServerUser!.Password, "admin"));
        var second = await users.GetOrCreateAsync(users.CreateUserSource("second@example.com"));
        // Later users are created without a password.
        Assert.Equal((true, null), (second.IsNewUser, second.ServerUser!.Password));
        // The lookup ignores case, so the capitalised address returns the existing second user.
        Assert.Equal(second.ServerUser.UserId, (await users.GetOrCreateAsync(users.CreateUserSource("Second@example.com"))).ServerUser!.UserId);

        var third = await users.GetOrCreateAsync(users.CreateUserSource("third@example.com"));
        // A third user would exceed the limit of 2, so no user is returned and the reason is
        // UserLimitExceeded.
        Assert.Equal((null, UserCreationSkippedReason.UserLimitExceeded), (third.ServerUser, third.CreationSkippedReason));
        // An empty name is reported as UserNotFound rather than as a limit problem.
        Assert.Equal(UserCreationSkippedReason.UserNotFound, (await users.GetOrCreateAsync(users.CreateUserSource(""))).CreationSkippedReason);
    }

    [Fact]
    public async Task LockUnlockAndDeactivate_ChangeWhoCanSignIn()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        await InviteAsync(users, "carol@example.com");

        // A wrong lock secret returns null and leaves the user locked.
        Assert.Null(await users.UnlockUserAsync(users.CreateUserSource("carol@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "wrong"), default));
        var unlocked = await users.UnlockUserAsync(users.CreateUserSource("carol@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "lock"), default);
        // Unlocking clears LockSecret; the 204 shows that the new password signs in.
        Assert.Null(unlocked.LockSecret);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client("carol@example.com", "pw").GetAsync("ui-api/license")).StatusCode);

        // Locking stores the new secret encrypted and blocks sign-in with the old password.
        var locked = await users.LockUserAsync(users.CreateUserSource("carol@example.com", lockSecret: "again"), default);
        Assert.Equal("again", TripleDesCipher.Decrypt(locked.LockSecret!));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("carol@example.com", "pw").GetAsync("ui-api/license")).StatusCode);
        // Locking without a lock secret throws, and so does unlocking without a password.
        await Assert.ThrowsAsync<ArgumentException>(() => users.LockUserAsync(users.CreateUserSource("carol@example.com"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => users.UnlockUserAsync(users.CreateUserSource("carol@example.com", lockSecret: "again"), default));

        // Unlocked again so that deactivation starts from an active user; the older unlocked
        // object still names the same user.
        await users.UnlockUserAsync(users.CreateUserSource("carol@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "again"), default);
        var deactivated = await users.DeactivateUserAsync(unlocked, default);
        // Deactivation archives and disables the user, so sign-in fails.
        Assert.Equal((true, false), (deactivated!.Archived, deactivated.IsEnabled));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("carol@example.com", "pw").GetAsync("ui-api/license")).StatusCode);
        // A user that was never saved gives null.
        Assert.Null(await users.DeactivateUserAsync(ServerUser.CreateNew("ManicTime", "nobody", "nobody", null), default));
    }

    [Fact]
    public async Task PasswordReset_NeedsTheResetSecret_HardResetDoesNot()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        IUserService service = users;
        var hasher = server.Get<PasswordHasher>();
        await AddUserAsync(users, "dan@example.com");
        await InviteAsync(users, "eve@example.com");

        // A reset request needs a PasswordResetDate, and the secret is stored encrypted.
        var forgot = await users.ForgetPasswordAsync(new ManicTimeUser("dan@example.com", null, null, null, null, null, "reset") { PasswordResetDate = DateTime.UtcNow });
        Assert.Equal("reset", TripleDesCipher.Decrypt(forgot!.PasswordResetSecret!));
        // An invited, still locked user gets no reset, only null.
        Assert.Null(await users.ForgetPasswordAsync(new ManicTimeUser("eve@example.com", null, null, null, null, null, "reset") { PasswordResetDate = DateTime.UtcNow }));
        // A request without PasswordResetDate throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => users.ForgetPasswordAsync(new ManicTimeUser("dan@example.com", null, null, null, null, null, "reset")));

        // The wrong reset secret gives null and changes nothing.
        Assert.Null(await service.ResetPasswordAsync(new ManicTimeUser("dan@example.com", null, "new", "t2", "c2", null, "other"), default));
        var reset = await service.ResetPasswordAsync(new ManicTimeUser("dan@example.com", null, "new", "t2", "c2", null, "reset"), default);
        Assert.True(hasher.VerifyPassword(reset.Password, "new"));
        // A successful reset clears the secret, so it works only once.
        Assert.Null(reset.PasswordResetSecret);
        // A reset with no new password throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ResetPasswordAsync(new ManicTimeUser("dan@example.com", null, null, "t", "c", null, "reset"), default));

        // A hard reset needs no reset secret and takes effect at once.
        var hard = await service.ResetPasswordHardAsync(new ManicTimeUser("dan@example.com", null, "hard", "t3", "c3", null, null), default);
        Assert.True(hasher.VerifyPassword(hard.Password, "hard"));
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client("dan@example.com", "hard").GetAsync("ui-api/license")).StatusCode);
        // An unknown user gives null.
        Assert.Null(await service.ResetPasswordHardAsync(new ManicTimeUser("nobody@example.com", null, "x", "t", "c", null, null), default));
    }

    [Fact]
    public async Task ExpiredPasswordResets_AreRemovedOnlyAfterOneDay()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        await AddUserAsync(users, "old@example.com");
        await AddUserAsync(users, "new@example.com");
        // Reset dates of 25 and 23 hours ago fall on either side of the one-day limit.
        await users.ForgetPasswordAsync(new ManicTimeUser("old@example.com", null, null, null, null, null, "r") { PasswordResetDate = DateTime.UtcNow.AddHours(-25) });
        await users.ForgetPasswordAsync(new ManicTimeUser("new@example.com", null, null, null, null, null, "r") { PasswordResetDate = DateTime.UtcNow.AddHours(-23) });

        await users.RemoveAllExpiredPasswordResetsAsync(default);
        Assert.Null((await server.UserAsync("old@example.com")).PasswordResetSecret);
        Assert.NotNull((await server.UserAsync("new@example.com")).PasswordResetSecret);
    }

    [Fact]
    public async Task EmailMailErrorAndPrimaryTeam_AreSavedOnTheUser()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        WriteDirectory(server, Alice);
        var users = server.Get<UserService>();
        var fay = await AddUserAsync(users, "fay@example.com");
        var gil = await InviteAsync(users, "gil@example.com");
        var windowsUser = (await users.GetOrCreateUserAsync(server.Get<IWindowsUserFinder>().Find("alice")!, default)).ServerUser!;

        // For a password user, changing the email also changes Username and UserKey, so the user
        // is found under the new address.
        await users.ChangeUserEmailAsync(fay.UserId, "fay@example.org", default);
        Assert.Equal(("fay@example.org", "fay@example.org"), ((await server.UserAsync("fay@example.org")).Username, (await server.UserAsync("fay@example.org")).UserKey));
        // For a Windows user only Email changes; the user is still found through the directory.
        await users.ChangeUserEmailAsync(windowsUser.UserId, "alice@example.org", default);
        Assert.Equal("alice@example.org", (await users.GetAsync(server.Get<IWindowsUserFinder>().Find("alice")!))!.Email);
        // An unknown user id throws NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => users.ChangeUserEmailAsync(99, "x@example.com", default));

        // A mail error can be stored on an invited user only; an active password user and a
        // Windows user are refused with the messages below.
        await users.SetMailErrorAsync(gil.UserId, "Mailbox unavailable", default);
        Assert.Equal("Mailbox unavailable", (await server.UserAsync("gil@example.com")).MailError);
        Assert.Equal("Invalid user active status.", (await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetMailErrorAsync(fay.UserId, "x", default))).Message);
        Assert.Equal("Invalid user type", (await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetMailErrorAsync(windowsUser.UserId, "x", default))).Message);

        // The team id is stored as given, and the updated user is returned.
        Assert.Equal(7, (await users.SetPrimaryTeamAsync(gil.UserId, 7, default)).PrimaryTeamId);
        // An unknown user id gives null.
        Assert.Null(await users.SetPrimaryTeamAsync(99, 7, default));
    }

    [Fact]
    public async Task Delete_RemovesEverythingTiedToTheUser_AndNothingOfOthers()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        var erin = (await AddUserAsync(users, "erin@example.com")).UserId;
        var fay = (await AddUserAsync(users, "fay@example.com")).UserId;
        var timelines = server.Get<ITimelineService>();
        await timelines.SaveTimelineAsync(new Timeline("erin-1", erin, "Tags", []), default);
        await timelines.SaveTimelineAsync(new Timeline("fay-1", fay, "Tags", []), default);
        // Every store that holds user ids gets one entry for erin and one for fay, so the checks
        // can show that only erin's entries are removed.
        new JsonFile<List<ServerRole>>(server.DataDir, "serverRoles.json").Update(a => a.Add(new ServerRole("Viewers", [Operation.ViewUsers], [erin, fay], true)));
        new JsonFile<List<Leave>>(server.DataDir, "leaves.json").Update(a => a.AddRange([new(1, erin, 1, new(2026, 1, 1), new(2026, 1, 2)), new(2, fay, 1, new(2026, 1, 1), new(2026, 1, 2))]));
        new JsonFile<List<Notification>>(server.DataDir, "notifications.json").Update(a => a.AddRange([new(1, erin, "a"), new(2, fay, "b")]));
        new JsonFile<List<AnnualLeave>>(server.DataDir, "annualLeaves.json").Update(a => a.AddRange([new(1, erin, 2026, 20), new(2, fay, 2026, 25)]));
        new JsonFile<List<Assignment>>(server.DataDir, "assignments.json").Update(a => a.AddRange([new(1, erin, "a"), new(2, fay, "b")]));
        // Leave types hold no user id and must survive the delete.
        new JsonFile<List<LeaveType>>(server.DataDir, "leaveTypes.json").Update(a => a.Add(new(1, "Vacation")));
        await server.Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new(erin), new(fay)]), default);
        using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            // Custom work times list their users, so erin's entry has to go while fay's stays.
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTime { Users = [erin] }, new CustomWorkTime { Users = [fay] }]);
            await updater.CommitAsync();
        }
        // A user-scope setting for erin, expected to be emptied.
        using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterAsync([SettingsScopes.User(erin)], null, default))
        {
            updater.Set("reports", new { Day = 1 });
            await updater.CommitAsync();
        }
        // The per-user screenshot folder Screenshots/<id>, expected to be removed.
        var screenshots = Directory.CreateDirectory(Path.Combine(server.DataDir, "Screenshots", erin.ToString())).FullName;

        await users.Delete(erin, default);

        Assert.Equal(["fay-1"], (await timelines.GetTimelinesAsync(default)).Select(a => a.TimelineKey));
        Assert.Equal([fay], new JsonFile<List<ServerRole>>(server.DataDir, "serverRoles.json").Read().Single(a => a.Name == "Viewers").UserIds);
        Assert.Equal([fay], new JsonFile<List<Leave>>(server.DataDir, "leaves.json").Read().Select(a => a.UserId));
        Assert.Equal([fay], new JsonFile<List<Notification>>(server.DataDir, "notifications.json").Read().Select(a => a.UserId));
        Assert.Equal([fay], (await server.Get<AnnualLeaveDatabase>().GetAllAsync(default)).Select(a => a.UserId));
        Assert.Equal([fay], new JsonFile<List<Assignment>>(server.DataDir, "assignments.json").Read().Select(a => a.AssignedToUser));
        Assert.Single(new JsonFile<List<LeaveType>>(server.DataDir, "leaveTypes.json").Read());
        Assert.Equal([fay], (await server.Get<TeamDatabase>().GetAllAsync(default)).Single().Members.Select(a => a.UserId));
        Assert.Equal([fay], server.Get<GlobalAppSettings>().GetSnapshot().Get<CustomWorkTime[]>("customWorkTime")!.Select(a => a.Users!.Single()));
        Assert.Empty(server.Get<GlobalAppSettings>().Load()[SettingsScopes.User(erin)].Keys);
        Assert.False(Directory.Exists(screenshots));
        // The record itself is gone as well, even when marked-deleted users are included in the
        // query.
        Assert.Empty(await server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(erin) with { IncludeMarkedAsDeleted = true }, default));
    }

    [Fact]
    public async Task Delete_UnderMultitenancy_ClearsTheTenantsLeaveTypesListsAndAssignments()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        var erin = (await AddUserAsync(users, "erin@example.com")).UserId;
        new JsonFile<List<LeaveType>>(server.DataDir, "leaveTypes.json").Update(a => a.Add(new(1, "Vacation")));
        new JsonFile<List<TagCombinationList>>(server.DataDir, "tagCombinationLists.json").Update(a => a.Add(new(1, "List", ["a"])));
        new JsonFile<List<Assignment>>(server.DataDir, "assignments.json").Update(a => a.Add(new(1, 1, "admin's")));
        // With multitenancy on, deleting any user clears the tenant's leave types, tag combination
        // lists and all assignments, including one held by user 1.
        await SetGlobalAsync(server, "multitenancyEnabled", true);

        await users.Delete(erin, default);
        Assert.Empty(new JsonFile<List<LeaveType>>(server.DataDir, "leaveTypes.json").Read());
        Assert.Empty(new JsonFile<List<TagCombinationList>>(server.DataDir, "tagCombinationLists.json").Read());
        Assert.Empty(new JsonFile<List<Assignment>>(server.DataDir, "assignments.json").Read());
    }

    [Fact]
    public async Task DeletedUserReferences_AreRemovedLater_WhileDeleteAsyncDropsOnlyTheRecord()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        var database = server.Get<IUserDatabase>();
        var timelines = server.Get<ITimelineService>();
        var erin = await AddUserAsync(users, "erin@example.com");
        var fay = await AddUserAsync(users, "fay@example.com");
        await timelines.SaveTimelineAsync(new Timeline("erin-1", erin.UserId, "Tags", []), default);
        await timelines.SaveTimelineAsync(new Timeline("fay-1", fay.UserId, "Tags", []), default);

        // Only marks erin deleted. The later pass removes her timelines and then the record
        // itself.
        await database.SaveAsync(erin.Delete(), default);
        await users.RemoveAllDeletedUserReferencesAsync(default);
        Assert.Equal(["fay-1"], (await timelines.GetTimelinesAsync(default)).Select(a => a.TimelineKey));
        Assert.Empty(await database.GetAsync(UserDatabaseQuery.All.WithUserId(erin.UserId) with { IncludeMarkedAsDeleted = true }, default));

        // DeleteAsync removes only the record, so fay's timeline remains.
        await users.DeleteAsync(fay.UserId, default);
        Assert.Empty(await database.GetAsync(UserDatabaseQuery.All.WithUserId(fay.UserId), default));
        Assert.NotNull(await timelines.GetTimelineAsync("fay-1"));
    }

    [Fact]
    public async Task AllowedOperations_FollowSelfLicenceLimitAndAuthenticationType()
    {
        using var server = new ServerFactory();
        (await server.AdminClient().GetAsync("ui-api/license")).EnsureSuccessStatusCode();
        var users = server.Get<UserService>();
        var admin = await server.UserAsync(ServerFactory.Admin);
        var archived = await InviteAsync(users, "ann@example.com");

        // On their own account a user may change email and reset the password.
        Assert.Equal([ServerUserOperation.ChangeEmail, ServerUserOperation.ResetPassword], (await users.GetAllowedOperationsAsync(admin, admin.UserId)).Order());
        // For the archived user, before any licence, Delete and ChangeEmail are allowed but
        // Activate is not.
        Assert.Equal([ServerUserOperation.Delete, ServerUserOperation.ChangeEmail], (await users.GetAllowedOperationsAsync(archived, admin.UserId)).Order());

        await server.SaveTrialAsync();
        // Once a trial is saved, Activate is permitted.
        Assert.True(await users.CheckPermission(admin.UserId, archived, ServerUserOperation.Activate, default));
        var all = await users.GetAllowedOperationsAsync(admin.UserId, [admin, archived]);
        // The batch result is keyed by user id, in input order.
        Assert.Equal([admin.UserId, archived.UserId], all.Keys);

        await SetGlobalAsync(server, "authenticationType", "Windows");
        // Under Windows authentication email changes are no longer allowed, while Delete and
        // Activate remain.
        Assert.False(await users.CheckPermission(admin.UserId, archived, ServerUserOperation.ChangeEmail, default));
        Assert.Equal([ServerUserOperation.Delete, ServerUserOperation.Activate], (await users.GetAllowedOperationsAsync(archived, admin.UserId)).Order());
    }

    [Fact]
    public async Task RenameDuplicateUsernames_KeepsOneUserUnderEachName()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        var database = server.Get<IUserDatabase>();
        await InviteAsync(users, "Gus@example.com");
        // The rename gives a second user the same name, differing only in case.
        await database.RenameAsync((await InviteAsync(users, "gus.2@example.com")).UserId, "gus@example.com");
        await InviteAsync(users, "hal@example.com");

        await ((IUserService)users).RenameDuplicateUsernames(default);
        // The first user keeps the name and the other gets _old appended; unrelated users are
        // untouched.
        Assert.Equal(["admin@example.com", "Gus@example.com", "gus@example.com_old", "hal@example.com"], (await database.GetAllUsersAsync(default)).Select(a => a.Username));

        WriteDirectory(server, Alice);
        await SetGlobalAsync(server, "authenticationType", "Windows");
        var first = await InviteAsync(users, "alice@example.com");
        var linked = await InviteAsync(users, "alice.2@example.com");
        (linked.Username, linked.ManicTimeAccountSid) = ("Alice@example.com", Alice.Sid);
        await database.SaveAsync(linked, default);
        await ((IUserService)users).RenameDuplicateUsernames(default);
        // Under Windows authentication the SID-linked user keeps the name, and the earlier user is
        // the one renamed with _old.
        Assert.Equal(("alice@example.com_old", "Alice@example.com"), ((await database.GetUsersAsync(default, [first.UserId])).Single().Username, (await database.GetUsersAsync(default, [linked.UserId])).Single().Username));
    }

    [Fact]
    public async Task RenameDuplicateUsernamesAsync_RenamesNotRegisteredUsersByTheirId()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        WriteDirectory(server, Alice);
        var users = server.Get<UserService>();
        var hal = await InviteAsync(users, "hal@example.com");
        var alice = (await users.GetOrCreateUserAsync(server.Get<IWindowsUserFinder>().Find("alice")!, default)).ServerUser!;
        var namesake = await InviteAsync(users, "al@example.com");
        await server.Get<IUserDatabase>().RenameAsync(namesake.UserId, @"domain\alice");

        // The async variant is called directly here, not through IUserService.
        await users.RenameDuplicateUsernamesAsync(default);
        // The invited hal user gets its id appended, although no other user shares its name.
        Assert.Equal($"hal@example.com-{hal.UserId}", (await server.UserAsync("hal@example.com")).Username);
        // The namesake keeps domain\alice as its name.
        Assert.Equal(@"domain\alice", (await server.UserAsync("al@example.com")).Username);
        Assert.Equal(DefaultUsers.DomainControlerId, (await users.GetAsync(server.Get<IWindowsUserFinder>().Find("alice")!))!.ModifiedBy);
        // The Windows user keeps its name and id, and is saved with ModifiedBy set to
        // DefaultUsers.DomainControlerId.
        Assert.Equal(@"DOMAIN\alice", (await users.GetAsync(server.Get<IWindowsUserFinder>().Find("alice")!))!.Username);
        Assert.Equal(alice.UserId, (await users.GetAsync(server.Get<IWindowsUserFinder>().Find("alice")!))!.UserId);
    }

    [Fact]
    public async Task DirectoryDetails_UpdateWindowsUsers_OnlyUnderWindowsSignIn()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        WriteDirectory(server, Alice);
        var users = server.Get<UserService>();
        var finder = server.Get<IWindowsUserFinder>();
        var alice = (await users.GetOrCreateUserAsync(finder.Find("alice")!, default)).ServerUser!;
        // The directory now has new display name, email and last name values for the same SID.
        WriteDirectory(server, Alice with { DisplayName = "Alice Jones", Email = "alice.jones@example.com", LastName = "Jones" });

        await users.UpdateNameFromActiveDirectory(alice, default);
        // While authentication is not Windows the directory is not applied, so the display name
        // stays unchanged.
        Assert.Equal("Alice Smith", (await users.GetAsync(finder.Find("alice")!))!.DisplayName);

        await SetGlobalAsync(server, "authenticationType", "Windows");
        await users.UpdateNamesFromActiveDirectoryAsync([alice], default);
        var renamed = (await users.GetAsync(finder.Find("alice")!))!;
        // Under Windows authentication both the display name and the email are taken from the
        // directory.
        Assert.Equal(("Alice Jones", "alice.jones@example.com"), (renamed.DisplayName, renamed.Email));

        await users.UpdateUserDetailsFromActiveDirectoryAsync([renamed, await server.UserAsync(ServerFactory.Admin)], default);
        var details = (await users.GetAsync(finder.Find("alice")!))!;
        Assert.Equal(("Alice", "Jones"), (details.FirstName, details.LastName));
        // The admin has no directory account, so no last name is filled in.
        Assert.Null((await server.UserAsync(ServerFactory.Admin)).LastName);
    }

    [Fact]
    public async Task VisibleUsers_AreSelfViewUsersHoldersAllAndTeamMembersByMembership()
    {
        using var server = new ServerFactory();
        await server.SaveTrialAsync();
        var users = server.Get<UserService>();
        var admin = await server.UserAsync(ServerFactory.Admin);
        var bob = await AddUserAsync(users, "bob@example.com");
        var carol = await AddUserAsync(users, "carol@example.com");
        var dan = await AddUserAsync(users, "dan@example.com");
        // bob holds ViewUsers in the team, carol is a plain member, and dan belongs to no team.
        await server.Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new(bob.UserId, Operations: [Operation.ViewUsers]), new(carol.UserId)]), default);
        var scopes = server.Get<IUserContextScopeFactory>();
        var checker = server.Get<VisibleUsersChecker>();

        // Runs the checker inside a user context scope, so the given user and token become the
        // current user for the call.
        async Task<int[]> VisibleTo(ServerUser user, AuthorizationToken token, int[]? ids = null)
        {
            using (scopes.Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
                return (await checker.GetUsersVisibleToCurrentUserAsync(ids)).Select(a => a.UserId).Order().ToArray();
        }

        // A ViewUsers token sees every user.
        Assert.Equal([admin.UserId, bob.UserId, carol.UserId, dan.UserId], await VisibleTo(admin, new AuthorizationToken([Operation.ViewUsers])));
        // bob's team-level ViewUsers shows the members of his team, but not dan.
        Assert.Equal([bob.UserId, carol.UserId], await VisibleTo(bob, AuthorizationToken.NotSet));
        // A plain member sees only themselves.
        Assert.Equal([carol.UserId], await VisibleTo(carol, AuthorizationToken.NotSet));
        // Passed ids narrow the result to those that would be visible anyway: dan is dropped.
        Assert.Equal([bob.UserId], await VisibleTo(bob, AuthorizationToken.NotSet, [bob.UserId, dan.UserId]));
        // An empty id array gives an empty result, unlike null, which means all visible users.
        Assert.Empty(await VisibleTo(bob, AuthorizationToken.NotSet, []));

        await SetGlobalAsync(server, "multitenancyEnabled", true);
        // With multitenancy on, even the ViewUsers token shows only the admin.
        Assert.Equal([admin.UserId], await VisibleTo(admin, new AuthorizationToken([Operation.ViewUsers])));
    }
}
