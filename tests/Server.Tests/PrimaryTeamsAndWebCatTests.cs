/*
 * Tests the background assignment of primary teams and the two WebCat API key providers. Primary
 * team ids are recomputed by the server after start and after a team save, not during the call, so
 * PrimaryTeamsWhenAsync polls the user store until the expected ids appear. The key tests change
 * global settings, the saved licence and documents.json between reads to show that each provider
 * reads the current state.
 */
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class PrimaryTeamsAndWebCatTests
{
    /// <summary>
    /// Polls every 100 ms, at most 300 times (about 30 seconds), and returns the last read. A
    /// timeout therefore shows up as a failing Assert.Equal with the actual ids rather than as an
    /// exception.
    /// </summary>
    private static async Task<int?[]> PrimaryTeamsWhenAsync(ServerFactory server, int?[] expected)
    {
        int?[] primaryTeams = [];
        for (var wait = 0; wait < 300 && !primaryTeams.SequenceEqual(expected); wait++)
        {
            await Task.Delay(100);
            primaryTeams = (await server.Get<IUserDatabase>().GetAllUsersAsync(default)).Select(a => a.PrimaryTeamId).ToArray();
        }
        return primaryTeams;
    }

    [Fact]
    public async Task PrimaryTeams_AreSetAtStart_AndAfterATeamSave()
    {
        var dataDir = Directory.CreateTempSubdirectory("server-tests").FullName;
        // Users and teams are written before the server starts, so the start-up assignment sees
        // them.
        new JsonFile<List<ServerUser>>(dataDir, "users.json").Update(a => a.AddRange([
            new ServerUser { UserId = 1, UserType = "ManicTime", UserKey = "ann", Username = "ann", PrimaryTeamId = 1 },
            new ServerUser { UserId = 2, UserType = "ManicTime", UserKey = "ben", Username = "ben" },
            new ServerUser { UserId = 3, UserType = "ManicTime", UserKey = "cy", Username = "cy" }]));
        new JsonFile<List<Team>>(dataDir, "teams.json").Update(a => a.AddRange([
            new Team(1, "Laptops", [new(1, "laptop"), new(2)]),
            new Team(2, "Main", [new(1), new(2)])]));
        using var server = new ServerFactory(dataDir);

        // User 1 is stored with team 1 yet ends with team 2, because team 1 cannot be primary for
        // user 1 (checked at the end). User 2 gets team 1, and user 3, who is in no team, stays
        // null.
        Assert.Equal([2, 1, null], await PrimaryTeamsWhenAsync(server, [2, 1, null]));

        var teams = server.Get<TeamDatabase>();
        // Once user 2 is removed from team 1, Main is the only choice left for both users.
        await teams.SaveAsync((await teams.GetAllAsync(default)).Single(a => a.Id == 1).RemoveMember(2), default);
        Assert.Equal([2, 2, null], await PrimaryTeamsWhenAsync(server, [2, 2, null]));

        var users = await server.Get<IUserDatabase>().GetAllUsersAsync(default);
        var teamById = (await teams.GetAllAsync(default)).ToDictionary(a => a.Id);
        // Users 1 and 2 now share Main as their primary team, so grouping yields one group holding
        // both.
        var groups = users.GroupByPrimaryTeam(a => a, teamById).ToArray();
        Assert.Equal("Main", groups.Single().Key.Name);
        Assert.Equal([1, 2], groups.Single().Select(a => a.UserId));
        Assert.False(teamById[1].CanBePrimaryTeamForUser(1));
    }

    [Fact]
    public async Task CloudKey_IsReadFromSettings_AndReadAgainAfterAChange()
    {
        using var server = new ServerFactory();
        var provider = server.Get<CloudWebCatApiKeyProvider>();
        // With no automaticCategoryAssignment setting, there is no key.
        Assert.Null(await provider.GetApiKeyAsync());

        foreach (var key in new[] { "key-1", "key-2" })
        {
            using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
            {
                updater.Set("automaticCategoryAssignment", new { apiKey = key });
                await updater.CommitAsync();
            }
            // The second pass shows that the provider picks up the changed setting instead of
            // keeping the first key.
            Assert.Equal(key, await provider.GetApiKeyAsync());
        }
        Assert.Contains(server.Get<IEnumerable<IWebCatApiKeyProvider>>(), a => a is CloudWebCatApiKeyProvider);
    }

    [Fact]
    public async Task HashedKey_IsNoneWithoutLicence_AndTheNewestModelsVersionWithTheTrial()
    {
        using var server = new ServerFactory();
        var provider = server.Get<HashedWebCatApiKeyProvider>();
        // No key before a licence is saved.
        Assert.Null(await provider.GetApiKeyAsync());

        new JsonFile<List<DocumentMetadata>>(server.DataDir, "documents.json").Update(a => a.AddRange([
            new("m1", "MlModel", new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc)),
            new("m2", "MlModel", new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc)),
            new("r1", "Report", new DateTime(2026, 9, 1, 8, 0, 0, DateTimeKind.Utc))]));
        await server.SaveTrialAsync();
        var version = await provider.GetApiKeyAsync();
        // The key starts with the Base64 of the newest MlModel's DayNumber followed by a colon;
        // the newer Report document is ignored.
        Assert.StartsWith(Convert.ToBase64String(BitConverter.GetBytes(new DateOnly(2026, 5, 1).DayNumber)) + ":", version);
        // The full key is 53 characters long.
        Assert.Equal(53, version!.Length);
    }
}
