/*
 * Drives the server's ui-api endpoints and start-up wiring end to end. Each test builds its own
 * in-process server through ServerFactory and calls routes with the admin client, a second user's
 * client or an anonymous client. It then checks both the HTTP result and the state left in
 * resolved services such as GlobalAppSettings, ITimelineService and IUserDatabase. No state is
 * shared between tests, except that the data-protection test reuses one temp directory across two
 * server instances to prove that keys survive a restart. CountingChannel keeps telemetry in memory
 * so sampling results can be counted.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class HttpJobsTests
{
    [Fact]
    public async Task LicenseStatus_IsNothingThenTrial_AndNullWithoutEditSettings()
    {
        using var server = new ServerFactory();
        var admin = server.AdminClient();
        // A 204 with no body is how the endpoint reports that no licence is stored; at this point
        // only the admin exists.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/license")).StatusCode);

        // Adding the second user is what makes the trial appear on the next read, so this call
        // must come before the parse below. The trial then reads as type trial with a quantity of
        // 5.
        var other = await server.OtherUserClientAsync();
        var trial = JObject.Parse(await admin.GetStringAsync("ui-api/license"));
        Assert.Equal("trial", (string?)trial["licenseType"]);
        Assert.Equal(5, (int?)trial["quantity"]);
        // The second user lacks the right to edit settings, so it still gets 204 rather than the
        // trial details.
        Assert.Equal(HttpStatusCode.NoContent, (await other.GetAsync("ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task LicenseCheck_MadeUpKeyIsInvalid_AndOtherUsersGetNoDetails()
    {
        using var server = new ServerFactory();
        var other = await server.OtherUserClientAsync();
        // A made-up, unsigned name and key pair is reported back to the admin with errorMessage
        // Invalid.
        var check = JObject.Parse(await server.AdminClient().GetStringAsync("ui-api/license/check?licenseName=Acme&licenseKey=ABCD-EFGH"));
        Assert.Equal("Invalid", (string?)check["errorMessage"]);
        var withoutRight = JObject.Parse(await other.GetStringAsync("ui-api/license/check?licenseName=Acme&licenseKey=ABCD-EFGH"));
        // The same query without the right returns no errorMessage at all, so the result of the
        // check is not revealed.
        Assert.Null((string?)withoutRight["errorMessage"]);
    }

    [Fact]
    public async Task LicensePost_SavesOnlyKnownTypesAndSignedKeys()
    {
        using var server = new ServerFactory();
        var admin = server.AdminClient();
        // The capitalised type still gets a success status, but the following 204 shows that
        // nothing was stored. The type match is exact, and only the lowercase trial at the end is
        // saved.
        Assert.True((await admin.PostAsync("ui-api/license", ServerFactory.Json("""{"licenseType":"Trial"}"""))).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/license")).StatusCode);

        // A licence-type post whose key is not signed fails with 500, and the global client
        // settings are left unset (Global stays null).
        var unsigned = await admin.PostAsync("ui-api/license", ServerFactory.Json("""{"licenseType":"license","licenseName":"Acme","licenseKey":"ABCD"}"""));
        Assert.Equal(HttpStatusCode.InternalServerError, unsigned.StatusCode);
        Assert.Null(server.Get<GlobalAppSettings>().GetSnapshot().GetClientSettings().Global);

        Assert.True((await admin.PostAsync("ui-api/license", ServerFactory.Json("""{"licenseType":"trial"}"""))).IsSuccessStatusCode);
        // A saved trial shows up in the global client settings as the value team under
        // License/License.
        Assert.Equal("team", (string?)server.Get<GlobalAppSettings>().GetSnapshot().GetClientSettings().Global!["License"]!["License"]);
    }

    [Fact]
    public async Task ScreenshotsSettings_AreSavedEnabledThenDisabled_ByAdminOnly()
    {
        using var server = new ServerFactory();
        var admin = server.AdminClient();
        // Screenshots start disabled on a new server.
        Assert.False((bool)JObject.Parse(await admin.GetStringAsync("ui-api/screenshotsSettings"))["enabled"]!);

        (await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=7", null)).EnsureSuccessStatusCode();
        // The path and daysLimitValue query parameters are read back as dir and keepDays, here
        // "/shots" and 7.
        var enabled = JObject.Parse(await admin.GetStringAsync("ui-api/screenshotsSettings"));
        Assert.Equal(("/shots", 7), ((string?)enabled["dir"], (int?)enabled["keepDays"]));

        (await admin.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        var disabled = JObject.Parse(await admin.GetStringAsync("ui-api/screenshotsSettings"));
        // Disabling only turns enabled off; the stored dir of "/shots" is kept.
        Assert.Equal((false, "/shots"), ((bool)disabled["enabled"]!, (string?)disabled["dir"]));

        var other = await server.OtherUserClientAsync();
        // Reading screenshot settings is refused for a user without admin rights.
        Assert.False((await other.GetAsync("ui-api/screenshotsSettings")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Setup_ContentIsShownWithoutPassword_AndDownloadedWithServerUrl()
    {
        using var server = new ServerFactory();
        var admin = server.AdminClient();
        // Until a deploymentContent setting exists, setup returns 204.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/setup")).StatusCode);

        using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            // Written straight into the global scope, with a password included, so the test can
            // check that the password is stripped from what the UI shows.
            updater.Set("deploymentContent", new { Server = new { Url = "https://time.example.com", Password = "secret" } });
            await updater.CommitAsync();
        }

        var content = JObject.Parse(await admin.GetStringAsync("ui-api/setup"));
        Assert.Equal("https://time.example.com", (string?)content["server"]!["url"]);
        // The url is shown but the password is left out.
        Assert.Null((string?)content["server"]!["password"]);

        var download = await admin.PostAsync("ui-api/setup", null);
        // The POST returns the settings as a named attachment; the header is looked up on the
        // content headers first and on the response headers as a fallback.
        Assert.Contains("ManicTimeTrackerSettings.json", download.Content.Headers.ContentDisposition?.ToString() ?? download.Headers.GetValues("Content-Disposition").Single());
        var file = JObject.Parse(await download.Content.ReadAsStringAsync());
        // The downloaded file carries the server url and an _override value of forbid.
        Assert.Equal(("https://time.example.com", "forbid"), ((string?)file["server"]!["url"], (string?)file["_override"]));

        var other = await server.OtherUserClientAsync();
        Assert.False((await other.PostAsync("ui-api/setup", null)).IsSuccessStatusCode);
        // Both the download and checkUser are refused to the non-admin user.
        Assert.False((await other.GetAsync("ui-api/setup/checkUser?clientUsername=admin@example.com")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task SetupDownload_WithoutContent_NamesThisServer()
    {
        using var server = new ServerFactory();
        var file = JObject.Parse(await (await server.AdminClient().PostAsync("ui-api/setup", null)).Content.ReadAsStringAsync());
        // With no deployment content saved, the download falls back to the test host's own
        // address.
        Assert.Equal("http://localhost", (string?)file["server"]!["url"]);
    }

    [Fact]
    public async Task SignIn_CreatesOnlyTheFirstUser_AndAFailedUnknownNameAddsNone()
    {
        using var server = new ServerFactory();
        var admin = server.AdminClient();
        (await admin.GetAsync("ui-api/license")).EnsureSuccessStatusCode();
        // Only the very first sign-in creates a user. A second, unknown name using the admin
        // password gets 401, and the user store still holds exactly one user.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("other@example.com", "admin").GetAsync("ui-api/license")).StatusCode);
        Assert.Single(await server.Get<IUserDatabase>().GetAllUsersAsync(default));
        // checkUser answers with a JSON string, so the expected text includes its quotes.
        Assert.Equal("\"Invalid\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=other@example.com"));
    }

    [Fact]
    public async Task CheckUser_TellsValidLockedAndInvalid()
    {
        using var server = new ServerFactory();
        var admin = server.AdminClient();
        await server.OtherUserClientAsync();
        var users = server.Get<Oblatix.ManicTime.Server.Users.UserService>();
        // A user created with a lock secret stays invited and locked, and checkUser reports that
        // user as Locked.
        await users.CreateUserAsync(users.CreateUserSource("carol@example.com", lockSecret: "lock"), default);

        async Task<string> Check(string name) => await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(name));
        // The capitalised name is expected to match the user created by OtherUserClientAsync.
        Assert.Equal("\"Valid\"", await Check("Bob@example.com"));
        Assert.Equal("\"Locked\"", await Check("carol@example.com"));
        Assert.Equal("\"Invalid\"", await Check("nobody@example.com"));
        // An empty name is answered with Invalid rather than an error.
        Assert.Equal("\"Invalid\"", await Check(""));

        using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("authenticationType", "Windows");
            await updater.CommitAsync();
        }

        // Under Windows authentication, a DOMAIN\bob name (backslash escaped as %5C) that has no
        // directory entry is Invalid, even when a password and updateClientPassword are sent.
        Assert.Equal("\"Invalid\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=DOMAIN%5Cbob&clientPassword=pw&updateClientPassword=true"));
    }

    [Fact]
    public async Task MergeTimeline_MovesActivitiesIntoServerTagTimeline_AndRefusesMistakes()
    {
        using var server = new ServerFactory();
        var admin = server.AdminClient();
        (await admin.GetAsync("ui-api/license")).EnsureSuccessStatusCode();
        // The licence read above runs first, so the admin exists as user 1 before any timelines
        // are saved.
        var timelines = server.Get<ITimelineService>();
        var activity = new TimelineActivity(new DateTime(2026, 1, 5, 9, 0, 0), new DateTime(2026, 1, 5, 10, 0, 0), "Project A");
        // The target timeline is found by its schema, ServerTagTimelineService.SchemaName, not by
        // its key. It starts with no activities.
        await timelines.SaveTimelineAsync(new Timeline("tags-1", 1, ServerTagTimelineService.SchemaName, []), default);
        // The with-copy keeps the same interval and changes only the name, so two activities are
        // merged.
        await timelines.SaveTimelineAsync(new Timeline("laptop-1", 1, "Tags", [activity, activity with { Name = "Project B" }]), default);

        (await admin.PostAsync("ui-api/myTimelines/merge?timelineKey=laptop-1", null)).EnsureSuccessStatusCode();
        // A successful merge deletes the source timeline and appends its activities, in order, to
        // the server tag timeline.
        Assert.Null(await timelines.GetTimelineAsync("laptop-1"));
        Assert.Equal(["Project A", "Project B"], (await timelines.GetTimelineAsync("tags-1"))!.Activities.Select(a => a.Name));

        var itself = await admin.PostAsync("ui-api/myTimelines/merge?timelineKey=tags-1", null);
        // Merging the server tag timeline into itself gives 400 with a plain-text message.
        Assert.Equal((HttpStatusCode.BadRequest, "Cannot merge same timeline!"), (itself.StatusCode, await itself.Content.ReadAsStringAsync()));
        var unknown = await admin.PostAsync("ui-api/myTimelines/merge?timelineKey=nope", null);
        // An unknown key gives 404, and the message names that key.
        Assert.Equal((HttpStatusCode.NotFound, "Timeline nope not found!"), (unknown.StatusCode, await unknown.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task MergeTimeline_WithoutServerTagTimeline_IsRefused()
    {
        using var server = new ServerFactory();
        var admin = server.AdminClient();
        (await admin.GetAsync("ui-api/license")).EnsureSuccessStatusCode();
        await server.Get<ITimelineService>().SaveTimelineAsync(new Timeline("laptop-1", 1, "Tags", []), default);
        var refused = await admin.PostAsync("ui-api/myTimelines/merge?timelineKey=laptop-1", null);
        // With no server tag timeline for user 1 the merge is refused with this text, and the
        // source timeline is left in place.
        Assert.Equal("Server tag timeline for user 1 not found!", await refused.Content.ReadAsStringAsync());
        Assert.NotNull(await server.Get<ITimelineService>().GetTimelineAsync("laptop-1"));
    }

    [Fact]
    public void DataProtectionKeys_AreStoredEncrypted_AndReadBackAfterRestart()
    {
        string protectedText;
        // A fixed directory that outlives the first server, so the second server reads what the
        // first one wrote.
        var dataDir = Directory.CreateTempSubdirectory("server-tests").FullName;
        using (var first = new ServerFactory(dataDir))
        {
            // Protecting creates the first key, and CreateNewKey adds a second one, so exactly two
            // key files are expected.
            protectedText = first.Get<IDataProtectionProvider>().CreateProtector("test").Protect("hello");
            first.Get<IKeyManager>().CreateNewKey(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(90));
        }

        var keyFiles = Directory.GetFiles(Path.Combine(dataDir, "DataProtection"), "*.xml");
        Assert.Equal(2, keyFiles.Length);
        // No file starts with '<', so the key XML is never written as plain text.
        Assert.All(keyFiles, file => Assert.NotEqual((byte)'<', File.ReadAllBytes(file)[0]));
        // Both files begin with the same XML, yet their first blocks differ.
        Assert.NotEqual(File.ReadAllBytes(keyFiles[0])[..16], File.ReadAllBytes(keyFiles[1])[..16]);

        // A file written with the IV of the key file, as files were before each had its own, is still read.
        var keyAndIv = File.ReadAllBytes(Path.Combine(dataDir, "DataProtection.key"));
        using (var aes = Aes.Create())
        {
            // DataProtection.key holds a 32-byte AES key followed by a 16-byte IV. Each key file
            // holds its own 16-byte IV followed by CBC ciphertext.
            aes.Key = keyAndIv[..32];
            var data = File.ReadAllBytes(keyFiles[0]);
            // Decrypts the body with the file's own IV, then writes it back re-encrypted under the
            // shared IV, with no IV prefix.
            File.WriteAllBytes(keyFiles[0], aes.EncryptCbc(aes.DecryptCbc(data[16..], data[..16]), keyAndIv[32..48]));
        }

        using var second = new ServerFactory(dataDir);
        // The second server still unprotects the payload, so it reads the rewritten file as well
        // as the untouched one.
        Assert.Equal("hello", second.Get<IDataProtectionProvider>().CreateProtector("test").Unprotect(protectedText));
        // Loading the rewritten file creates no extra key file.
        Assert.Equal(keyFiles.Length, Directory.GetFiles(Path.Combine(dataDir, "DataProtection"), "*.xml").Length);
    }

    [Fact]
    public void AppInsightsSampling_IsLoggedAtStart_AndKeepsExcludedTypes()
    {
        // The extra pair sets the configuration value AppInsightsSampling:Percentage to 1.
        using var server = new ServerFactory(null, ("AppInsightsSampling:Percentage", "1"));
        // Resolving TelemetryConfiguration is what writes the sampling line to the log.
        server.Get<TelemetryConfiguration>();
        // Event and Exception are listed as excluded from sampling, and the percentage is logged
        // as 1.0.
        Assert.Contains(server.Log, line => line.StartsWith("Sampling enabled: {\"Percentage\":1.0,\"ExcludedTypes\":[\"Event\",\"Exception\"]"));

        var configuration = server.Get<TelemetryConfiguration>();
        var channel = new CountingChannel();
        // Swapping in the counting channel lets the test see what passes sampling without sending
        // anything.
        configuration.TelemetryChannel = channel;
        var client = new TelemetryClient(configuration);
        for (var i = 0; i < 200; i++)
        {
            client.TrackEvent("event " + i);
            client.TrackRequest(new RequestTelemetry { Name = "request " + i });
        }

        // Events are excluded, so all 200 must get through.
        Assert.Equal(200, channel.Sent.Count(a => a is EventTelemetry));
        // At 1% most of the 200 requests are dropped; the bound of 20 leaves room for random
        // variation.
        Assert.InRange(channel.Sent.Count(a => a is RequestTelemetry), 0, 20);
    }

    [Fact]
    public async Task UiRequests_PassThroughTheUiMiddleware()
    {
        using var server = new ServerFactory();
        // A bare HttpContext whose route points at the Post action of UiRequests with an unknown
        // requestName.
        var context = new DefaultHttpContext { RequestServices = server.Services };
        context.Request.RouteValues = new() { ["controller"] = "UiRequests", ["action"] = "Post", ["requestName"] = "Unknown" };
        var passedOn = false;
        // The middleware is expected to call the next delegate for this route; passedOn records
        // that it did.
        await new UiRequestAuthenticationMiddleware(_ => { passedOn = true; return Task.CompletedTask; }).Invoke(context);
        Assert.True(passedOn);
        // A client with no credentials still gets 401 on ui-api.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("ui-api/license")).StatusCode);

        using var stream = new MemoryStream();
        // Each item is written as one camel-cased JSON line ending in \n, and a null item writes
        // the literal null.
        await new[] { new { Name = "a" }, null }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);
        Assert.Equal("{\"name\":\"a\"}\nnull\n", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        Assert.True(UiRequestJsonOutputFormatter.Default.SupportedMediaTypes.Contains("application/json"));
    }

    /// <summary>
    /// A telemetry channel that only records what it is given: Send appends to Sent, while Flush
    /// and Dispose do nothing.
    /// </summary>
    private sealed class CountingChannel : ITelemetryChannel
    {
        public List<ITelemetry> Sent { get; } = [];
        public bool? DeveloperMode { get; set; }
        public string? EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Sent.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }
}
