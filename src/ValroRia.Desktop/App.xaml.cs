/*
 * Builds one service container in the constructor, then wires up logging, local storage, HTTP
 * clients and the view models. The per-user data directory is created first, so the log file,
 * store, tool packages and avatars all have a folder to live in. Three global failure hooks log
 * through that container. OnLaunched then resolves the main window from it.
 */
namespace ValroRia.Desktop;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>Composition root: services are wired here once.</summary>
public partial class App : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// This is set only at the end of the constructor. Any read before that point gets null.
    /// </summary>
    public static ServiceProvider Services { get; private set; } = null!;

    /// <summary>Per-user data directory (separate from the installation directory).</summary>
    public static string DataDirectory { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValroRia");

    private MainWindow window = null!;

    public App()
    {
        InitializeComponent();
        // This must run before the registrations below, which are given paths inside this
        // directory.
        System.IO.Directory.CreateDirectory(DataDirectory);

        var services = new ServiceCollection();
        services.AddLogging(b => b.AddProvider(new Desktop.Services.SafeLogProvider(System.IO.Path.Combine(DataDirectory, "events.log"))));
        services.AddSingleton(new Infrastructure.Persistence.LocalStore(System.IO.Path.Combine(DataDirectory, "local.db")));
        services.AddHttpClient<Infrastructure.Networking.GitHubClient>(c => c.Timeout = TimeSpan.FromSeconds(20));
        services.AddHttpClient<Infrastructure.Networking.AccountClient>(c => c.Timeout = TimeSpan.FromSeconds(20));
        // This client is built by hand for the singleton. Redirects and cookies are off and the
        // timeout is 10 seconds, unlike the factory clients above.
        services.AddSingleton(sp => new Infrastructure.Networking.AuthorizedHttpHeaderChecker(new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(10) }));
        services.AddSingleton<Desktop.Services.SessionVault>();
        services.AddSingleton(new Desktop.Services.ToolPackageStore(DataDirectory));
        services.AddSingleton<Desktop.Services.LinuxToolRunner>();
        services.AddSingleton(new Desktop.Services.AvatarStore(DataDirectory));
        services.AddSingleton<Application.Tools.ToolViewModel>();
        services.AddSingleton<ViewModels.ShellViewModel>();
        services.AddSingleton<MainWindow>();
        Services = services.BuildServiceProvider();

        // Event ids 900, 901 and 902 tell the UI, task and process failure sources apart in the
        // log.
        UnhandledException += (_, e) => Services.GetRequiredService<ILogger<App>>().LogCritical(900, e.Exception, "Unhandled UI failure");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Services.GetRequiredService<ILogger<App>>().LogError(901, "Unobserved task failure");
            // Marking the exception observed stops the runtime from escalating it as unhandled
            // later.
            e.SetObserved();
        };
        // Only a fixed message is logged here; the exception object itself is not recorded.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => Services.GetRequiredService<ILogger<App>>().LogCritical(902, "Process failure");
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // The window is kept in a field, so the app holds a reference to it.
        window = Services.GetRequiredService<MainWindow>();
        window.Activate();
    }
}
