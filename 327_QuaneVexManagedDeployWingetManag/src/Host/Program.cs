using Microsoft.Extensions.Logging;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication;
using QuaneVex.ManagedDeploy.WingetManagementService.Helper;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Logging;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using QuaneVex.ManagedDeploy.WingetManagementService.Services;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Host;

/// <summary>
/// The host: the settings (ManagedDeployConfig.json beside the exe, made from the embedded
/// defaults), SELogger (326), the services with the lifetimes their use needs (one hub context, one
/// status store), the backend HTTP client named after ComService with the client's proxy, the
/// hosted PatchManagementService, and the SignalR hub IntercomHub on
/// http://localhost:19480/SDHub, where the client (315's ManagedDeployModule) connects.
/// </summary>
public static class Program
{
    public const string Url = "http://localhost:19480";
    public const string HubPath = "/SDHub";

    public static void Main(string[] args)
    {
        var app = Build(args);
        app.Run();
    }

    /// <summary>Builds the host; configureServices (tests) may add or replace registrations.</summary>
    public static WebApplication Build(string[] args, Action<IServiceCollection>? configureServices = null)
    {
        var configFile = Path.Combine(AppContext.BaseDirectory, "ManagedDeployConfig.json");
        ManagedDeployLocalConfigHelper.CreateOrUpdateLocalConfig(configFile);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddJsonFileWithFilteredDefaults(configFile);
        builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? Url);

        builder.Logging.ClearProviders();
        builder.Logging.AddSELogger(options =>
        {
            options.FolderPath = Path.Combine(AppContext.BaseDirectory, "logs");
            options.FileName = "ManagedDeploy.log";
            options.MaxFileSizeKB = 10240;
            options.MaxRollBackupFiles = 5;
            options.ConsoleLogging = true;
            builder.Configuration.GetSection("SELogger").Bind(options);
        });

        var services = builder.Services;
        services.Configure<ManagedDeployOptions>(builder.Configuration.GetSection(ManagedDeployOptions.SectionName));
        services.AddSignalR();

        services.AddSingleton<IRegistryReader, RegistryReader>();
        services.AddSingleton<ILegacyClientConfigReader, LegacyClientConfigReader>();
        services.AddSingleton<HttpMessageHandlerFactory>();
        services.AddHttpClient(nameof(ComService))
            .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<HttpMessageHandlerFactory>().CreateHandler());

        services.AddSingleton<IComService, ComService>();
        services.AddSingleton<IShutdownHandler, ShutdownHandler>();
        services.AddSingleton<IDiskChecker, DiskChecker>();
        services.AddSingleton<IWrapperFactory, WrapperFactory>();
        services.AddSingleton<IWingetManager, WingetManager>();
        services.AddSingleton<WishlistStatusDBContext>();
        services.AddSingleton<WishlistStatusTracker>();
        services.AddSingleton<IInstallerLogHandler, InstallerLogHandler>();
        services.AddSingleton<IWishlistWorkerManager, WishlistWorkerManager>();
        services.AddSingleton<IWishlistHandler, WishlistHandler>();
        services.AddSingleton<IOSUpdateHandler, OSUpdateHandler>();
        services.AddHostedService<PatchManagementService>();
        configureServices?.Invoke(services);

        var app = builder.Build();

        // SELogger's static Log* methods write through the last SELogger made: make one before any
        // service logs.
        app.Services.GetServices<ILoggerProvider>().OfType<SELoggerProvider>().First().CreateLogger("quanevex.ManagedDeploy");

        app.MapHub<IntercomHub>(HubPath);
        return app;
    }
}
