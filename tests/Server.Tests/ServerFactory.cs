using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The real start over a temporary data folder, with its log kept.
/// </summary>
public sealed class ServerFactory(string? dataDir = null, params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    public const string Admin = "admin@example.com";

    public string DataDir { get; } = dataDir ?? Directory.CreateTempSubdirectory("server-tests").FullName;

    public ConcurrentQueue<string> Log { get; } = new();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public HttpClient Client(string username, string password)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        return client;
    }

    /// <summary>
    /// The first user; its first sign-in creates it with DefaultAdminPassword.
    /// </summary>
    public HttpClient AdminClient() => Client(Admin, "admin");

    /// <summary>
    /// Signs the admin in, switches to the trial (so a second user is not archived), then invites
    /// and unlocks a user who holds no server role.
    /// </summary>
    public async Task<HttpClient> OtherUserClientAsync(string username = "bob@example.com")
    {
        await SaveTrialAsync();
        var users = Get<UserService>();
        await users.CreateUserAsync(users.CreateUserSource(username, "Bob", lockSecret: "lock"), default);
        await users.UnlockUserAsync(users.CreateUserSource(username, password: "pw", token: "t", cookieSecret: "c", lockSecret: "lock"), default);
        return Client(username, "pw");
    }

    /// <summary>
    /// Signs the admin in (creating it) and saves the trial licence, whose user limit is 5.
    /// </summary>
    public async Task SaveTrialAsync() =>
        (await AdminClient().PostAsync("ui-api/license", Json("""{"licenseType":"trial"}"""))).EnsureSuccessStatusCode();

    public async Task<ServerUser> UserAsync(string username) =>
        (await Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLowerInvariant()), default)).Single();

    public static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataDir", DataDir);
        foreach (var (key, value) in settings)
            builder.UseSetting(key, value);
        builder.ConfigureLogging(logging => logging.AddProvider(new QueueLoggerProvider(Log)));
    }

    private sealed class QueueLoggerProvider(ConcurrentQueue<string> log) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => log.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
