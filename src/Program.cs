/*
 * Builds and runs the web server with services registered in an Autofac container. A proxy for
 * that container is made first, so data protection can be given it before the container exists; a
 * build callback binds the built container to it. After the host is built, the data-protection key
 * and IV are read from a key file in the data directory, which is written on first start. Then the
 * request pipeline is set up and the server runs.
 */
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Providers;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

var builder = WebApplication.CreateBuilder(args);

// Calls on this proxy go to LateBoundContainer.Invoke and throw until the build callback below
// sets its Container.
var container = DispatchProxy.Create<IContainer, LateBoundContainer>();
// Autofac replaces the default provider, so the ConfigureContainer callback runs when the host is
// built.
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(containerBuilder =>
{
    containerBuilder.RegisterModule<ServiceRegistrationModule>();
    containerBuilder.RegisterModule<MyTimelinesModule>();
    containerBuilder.RegisterModule<ManicTimeAuthenticationModule>();
    containerBuilder.RegisterPrimaryTeams();
    containerBuilder.RegisterActiveDirectory();

    containerBuilder.RegisterInstance(TimeProvider.System);
    containerBuilder.RegisterType<GlobalAppSettings>().SingleInstance();
    // Registered without SingleInstance, so each resolve takes a new snapshot. Singletons that
    // depend on it keep the one they got when built, including its data directory.
    containerBuilder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
    containerBuilder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
    containerBuilder.RegisterType<LicenseDataProvider>().SingleInstance();
    containerBuilder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
    containerBuilder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
    containerBuilder.RegisterType<LockManager>().SingleInstance();
    containerBuilder.RegisterType<UserProvider>().SingleInstance();
    if (OperatingSystem.IsWindows())
        containerBuilder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
    else
        containerBuilder.RegisterType<DirectoryStandIn>().As<IWindowsUserFinder>().SingleInstance();
    // One instance per lifetime scope, such as a request's scope, unlike the singletons around
    // them.
    containerBuilder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();
    containerBuilder.RegisterType<TeamMembersChecker>().InstancePerLifetimeScope();
    containerBuilder.RegisterType<ServerRoleDatabase>().SingleInstance();
    // One subject serves both interfaces: whatever is pushed through IObserver reaches every
    // subscriber of IObservable.
    containerBuilder.RegisterType<Subject<TeamSaved>>().As<IObservable<TeamSaved>, IObserver<TeamSaved>>().SingleInstance();
    containerBuilder.RegisterType<TeamDatabase>().SingleInstance();
    containerBuilder.RegisterType<LeaveService>().SingleInstance();
    containerBuilder.RegisterType<LeaveTypeDatabase>().SingleInstance();
    containerBuilder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
    containerBuilder.RegisterType<NotificationService>().SingleInstance();
    containerBuilder.RegisterType<TagCombinationListDatabase>().SingleInstance();
    containerBuilder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
    containerBuilder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
    containerBuilder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
    containerBuilder.RegisterType<TimelineLockService>().SingleInstance();
    containerBuilder.RegisterType<ServerTagTimelineService>().SingleInstance();
    containerBuilder.RegisterType<TagImportService>().SingleInstance();
    containerBuilder.RegisterType<ManicTimeXmlRepository>().SingleInstance();
    containerBuilder.RegisterType<RequestTypeCache>().SingleInstance();
    // Registered as IStartupService, so StartupServicesHost receives it among its startup
    // services.
    containerBuilder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
    containerBuilder.RegisterType<DocumentDatabase>().SingleInstance();
    containerBuilder.RegisterType<DocumentVersionTracker>().SingleInstance();
    // Both register IWebCatApiKeyProvider. A single resolve gets the later registration, by
    // Autofac's default, while IEnumerable gets both.
    containerBuilder.RegisterType<CloudWebCatApiKeyProvider>().AsSelf().As<IWebCatApiKeyProvider>().SingleInstance();
    containerBuilder.RegisterType<HashedWebCatApiKeyProvider>().AsSelf().As<IWebCatApiKeyProvider>().SingleInstance();

    // The scope passed here is the built root container; binding it makes the proxy usable.
    containerBuilder.RegisterBuildCallback(scope => ((LateBoundContainer)(object)container).Container = (IContainer)scope);
});

builder.Services.Configure<ServerAppSettings>(builder.Configuration);
builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
builder.Services.AddHttpContextAccessor();
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddApplicationInsightsTelemetry();
// Receives the proxy, so calls made through it before the build callback has run throw
// InvalidOperationException.
builder.Services.AddDataProtectionWithContainer(container);
// Basic is the default scheme, so its handler authenticates every request; null leaves the scheme
// options at their defaults.
builder.Services
    .AddAuthentication(BasicAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.AddHostedService<StartupServicesHost>();

// Building the host runs ConfigureContainer and the build callback, so services can be resolved
// from here on.
var app = builder.Build();

// The data-protection keys are stored AES-encrypted with the key from this file, made of random
// bytes on the first start; its IV reads the files written before each file had its own.
var dataDir = app.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().DataDir();
var keyFile = Path.Combine(dataDir, "DataProtection.key");
// The key file is made only once; later starts read the same bytes back.
if (!File.Exists(keyFile))
{
    Directory.CreateDirectory(dataDir);
    // 48 bytes: the first 32 become the AES key and the next 16 the IV.
    File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(48));
}
// A file shorter than 48 bytes makes the ranges below throw ArgumentOutOfRangeException; any bytes
// past 48 are ignored.
var keyAndIv = File.ReadAllBytes(keyFile);
// Set before app.Run, so the key and IV are in place before any request is served.
AesXmlEncryption.SetKey(keyAndIv[..32]);
AesXmlEncryption.SetIv(keyAndIv[32..48]);

// Routing comes first, so later middleware and authorization can see the matched endpoint's
// metadata, such as [Authorize].
app.UseRouting();
// Runs the default Basic handler on each request, so UseUi and everything after it see the
// signed-in user.
app.UseAuthentication();
app.UseUi();
// Placed after routing and authentication, so [Authorize] endpoints check the principal set above.
app.UseAuthorization();
app.ConfigureAppInsights();
app.MapControllers();

app.Run();

/// <summary>
/// The application's container before the host has built it: calls are passed on to the container
/// once it is built.
/// </summary>
public class LateBoundContainer : DispatchProxy
{
    public IContainer? Container { get; set; }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        try
        {
            // Forwards the call to the built container, or throws InvalidOperationException before
            // one is set.
            return targetMethod!.Invoke(Container ?? throw new InvalidOperationException("The container is not built yet."), args);
        }
        catch (TargetInvocationException exception) when (exception.InnerException != null)
        {
            // Rethrows the inner exception with its original stack, so callers see the container's
            // exception rather than TargetInvocationException. The throw after it is never reached
            // but is needed by the compiler.
            ExceptionDispatchInfo.Throw(exception.InnerException);
            throw;
        }
    }
}
