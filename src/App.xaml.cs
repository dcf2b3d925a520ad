/*
 * Runs the WPF tray application as a single instance. Startup claims a named mutex, then builds a
 * generic host that wires the database, HTTP client, audio, bell scheduling and background sync
 * services. It creates the database schema, starts the host's background services, and shows the
 * main window. The tray icon and the main window both route their open, settings and exit requests
 * to the same handlers here. On exit the tray is removed, the host is stopped and disposed, logs
 * are flushed, and the mutex is released only by the instance that owns it.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SchoolBell.Windows.Data;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Services;
using SchoolBell.Windows.ViewModels;
using SchoolBell.Windows.Views;
using Serilog;
using Velopack;

namespace SchoolBell.Windows;

public partial class App : Application
{
    /// <summary>
    /// The name is machine-wide, so a second launch of the same build sees the mutex already held.
    /// </summary>
    private const string MutexName = "SchoolBell_SingleInstance";

    private Mutex? _singleInstanceMutex;
    // Only the process that owns the mutex may release it; instances that lose the
    // race (and only Activate() the first one) must never ReleaseMutex on exit.
    private bool _ownsMutex;
    private IHost? _host;
    private ITrayService? _tray;
    private SettingsWindow? _settingsWindow;

    /// <summary>
    /// Lets another process bring its window to the front, which a background process cannot
    /// otherwise do.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single-instance enforcement.
        _singleInstanceMutex = new Mutex(true, MutexName, out _ownsMutex);
        // A losing instance shuts down before building a host or logger; OnExit still runs, but
        // with no host and no mutex ownership it only disposes the mutex.
        if (!_ownsMutex)
        {
            TryActivateFirstInstance();
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Handle Velopack install/update hooks early (CLI commands like --veloapp-install).
        try
        {
            // Runs before logging and the host, so an install or update hook can act before any UI
            // or database work starts.
            VelopackApp.Build().Run();
        }
        catch (Exception)
        {
            // Never fatal.
        }

        // Logging.
        Directory.CreateDirectory(Constants.LogsPath);
        // The daily rolling file inserts the date before the extension of "app-.log", and keeping
        // 31 files holds about a month of logs.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(Constants.LogsPath, "app-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // These are hooked before the host is built, so failures during service construction are
        // logged as well.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        Log.Information("SchoolBell.Windows v{Version} starting", Constants.AppVersion);

        try
        {
            // The whole startup sits in one try block, so a failure at any step shows the error
            // box and shuts down instead of leaving a half-started tray app.
            _host = BuildHost();

            // First launch: create tables before anything touches the DB.
            using (var scope = _host.Services.CreateScope())
            using (var db = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
            {
                // EnsureCreated creates the schema only when the database is missing. It must run
                // before Start, because the hosted services started next may query the tables at
                // once.
                db.Database.EnsureCreated();
            }

            // Starting the host starts the five services registered below as IHostedService.
            _host.Start();
            Log.Information("[startup] Host started — background services running (UI tid={Tid})", Environment.CurrentManagedThreadId);

            // The flag is matched without regard to case, anywhere among the arguments.
            var launchMinimized = e.Args.Any(a => string.Equals(a, Constants.MinimizedArg, StringComparison.OrdinalIgnoreCase));

            // MainWindow is a singleton, so this is the same instance any service gets when it
            // asks for the window.
            var window = _host.Services.GetRequiredService<MainWindow>();
            MainWindow = window;

            _tray = _host.Services.GetRequiredService<ITrayService>();
            _tray.Initialize();
            // Each handler captures the same window, so tray and window requests lead to one
            // settings dialog and one exit path.
            _tray.OpenRequested += (_, _) => window.ShowFromTray();
            _tray.SettingsRequested += (_, _) => OpenSettings(window);
            _tray.ExitRequested += async (_, _) => await RequestExitAsync(window);

            window.SettingsRequested += (_, _) => OpenSettings(window);
            window.ExitRequested += async (_, _) => await RequestExitAsync(window);

            // This is called before Show so the window can choose between appearing normally and
            // staying hidden behind the tray.
            window.PrepareForLaunch(launchMinimized);
            window.Show();

            Log.Information("[startup] MainWindow shown — app ready");

            // Both tasks run in the background and are not awaited; each catches its own
            // exceptions, so neither can fault startup.
            _ = EnsureAutoStartDefaultAsync();
            _ = CheckForUpdatesInBackgroundAsync();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application startup failed");
            System.Windows.Forms.MessageBox.Show($"SchoolBell failed to start:\n{ex.Message}", "SchoolBell",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            // Shutdown leads to OnExit, which stops the host if it was built before the failure.
            Shutdown();
        }
    }

    private static IHost BuildHost() =>
        Microsoft.Extensions.Hosting.Host
            .CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices((context, services) =>
            {
                // Serilog's static logger, configured in OnStartup, is exposed so services receive
                // the same sinks.
                services.AddSingleton<ILogger>(_ => Log.Logger);

                // A singleton factory lets each caller create and dispose its own short-lived
                // context instead of sharing one across threads.
                services.AddDbContextFactory<AppDbContext>(options =>
                    options.UseSqlite($"Data Source={Constants.DatabasePath}"),
                    ServiceLifetime.Singleton);

                // A missing ApiBaseUrl setting falls back to the built-in address.
                services.AddHttpClient("bell", client =>
                {
                    // The ApiBaseUrl setting (an environment variable, say) points the app at another server.
                    client.BaseAddress = new Uri(context.Configuration["ApiBaseUrl"] ?? "https://api.peldelix.example/api/v1", UriKind.Absolute);
                    client.Timeout = TimeSpan.FromSeconds(Constants.HttpTimeoutSeconds);
                });

                // The named client is created once here and kept by the singleton ApiClient.
                services.AddSingleton(sp => new ApiClient(
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient("bell"),
                    sp.GetRequiredService<ILogger>()));

                services.AddSingleton<IApiService, ApiService>();
                services.AddSingleton<ILocalCache, LocalCache>();
                services.AddSingleton<IConnectivityService, ConnectivityService>();

                services.AddSingleton<ITimerProvider, RealTimerProvider>();
                services.AddSingleton<AudioPlayer>(sp => new AudioPlayer(
                    sp.GetRequiredService<ILogger>(),
                    sp.GetRequiredService<ITimerProvider>()));
                // The interface resolves to the concrete singleton, so both registrations share
                // one player.
                services.AddSingleton<IAudioPlayer>(sp => sp.GetRequiredService<AudioPlayer>());

                services.AddSingleton<BellScheduler>();
                services.AddSingleton<IBellScheduler>(sp => sp.GetRequiredService<BellScheduler>());
                // Registering the same instance as a hosted service means the scheduler the UI
                // talks to is the one the host starts and stops.
                services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<BellScheduler>());

                services.AddSingleton<ITrayService, TrayService>();
                services.AddSingleton<IAutoStartService, AutoStartService>();
                services.AddSingleton<ITokenStore>(sp => new TokenStore(sp.GetRequiredService<ILogger>()));
                services.AddSingleton<ILoggerService, LoggerService>();
                services.AddSingleton<ISettingsService, SettingsService>();
                services.AddSingleton<IAudioDeviceService, AudioDeviceService>();
                services.AddSingleton<IUpdateService, UpdateService>();

                // Command queue, heartbeat, log upload, sync.
                services.AddSingleton<CommandQueueService>();
                // Each of these four services follows the same pattern: one concrete singleton,
                // reached through its interface and run by the host.
                services.AddSingleton<ICommandQueueService>(sp => sp.GetRequiredService<CommandQueueService>());
                services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<CommandQueueService>());

                services.AddSingleton<HeartbeatService>();
                services.AddSingleton<IHeartbeatService>(sp => sp.GetRequiredService<HeartbeatService>());
                services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<HeartbeatService>());

                services.AddSingleton<LogUploadService>();
                services.AddSingleton<ILogUploadService>(sp => sp.GetRequiredService<LogUploadService>());
                services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<LogUploadService>());

                services.AddSingleton<SyncService>();
                services.AddSingleton<ISyncService>(sp => sp.GetRequiredService<SyncService>());
                services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<SyncService>());

                services.AddSingleton<MainWindow>();
                services.AddSingleton<LoginViewModel>();
                services.AddSingleton<DashboardViewModel>();
                services.AddSingleton<MainShellViewModel>();
                services.AddSingleton<SettingsViewModel>();
            })
            .Build();

    private void OpenSettings(MainWindow owner)
    {
        // ShowDialog keeps a nested message loop running, so a tray click can re-enter here while
        // the dialog is open; the existing dialog is brought forward instead of opening a second
        // one.
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }

        // The view model is a singleton, so its state carries over between openings of the dialog.
        var vm = _host!.Services.GetRequiredService<SettingsViewModel>();
        _settingsWindow = new SettingsWindow(vm)
        {
            Owner = owner
        };
        try
        {
            _settingsWindow.ShowDialog();
        }
        finally
        {
            // Clearing the field in finally lets the next request build a fresh window even if the
            // dialog threw.
            _settingsWindow = null;
        }
    }

    private async Task RequestExitAsync(MainWindow mainWindow)
    {
        var result = System.Windows.Forms.MessageBox.Show(
            "Bells will stop. Continue?",
            "Exit SchoolBell",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Warning);

        // Any answer but Yes leaves the app running.
        if (result != System.Windows.Forms.DialogResult.Yes) return;

        // State is persisted before closing is allowed and before Shutdown reaches OnExit, which
        // stops the host.
        await mainWindow.PersistNowAsync();
        mainWindow.AllowClose();
        Shutdown();
    }

    private async Task CheckForUpdatesInBackgroundAsync()
    {
        try
        {
            // The delay keeps the update check out of the startup path.
            await Task.Delay(TimeSpan.FromSeconds(8));

            var updateService = _host!.Services.GetRequiredService<IUpdateService>();
            // When updates are not supported, the method returns without checking or notifying.
            if (!updateService.SupportsUpdates) return;

            var result = await updateService.CheckForUpdatesAsync();
            if (result.UpdateAvailable)
            {
                _tray?.ShowBalloon("Peldelix update available",
                    $"Version {result.Version} will install the next time you restart.");
            }
        }
        catch (Exception ex)
        {
            // A failed check is logged only at debug level, because it is retried on the next
            // launch.
            Log.Debug(ex, "Background update check skipped");
        }
    }

    /// <summary>
    /// Enables launch-on-login once on first run. The flag is stored locally so a later
    /// opt-out is respected and never re-applied.
    /// </summary>
    private async Task EnsureAutoStartDefaultAsync()
    {
        try
        {
            var cache = _host!.Services.GetRequiredService<ILocalCache>();
            var autoStart = _host.Services.GetRequiredService<IAutoStartService>();
            // A missing key means first run; any stored value, not just "1", skips this. If Enable
            // throws, the key is never written, so it is tried again next launch.
            if (await cache.GetSettingAsync(Constants.AutoStartInitializedKey) is null)
            {
                autoStart.Enable();
                await cache.SetSettingAsync(Constants.AutoStartInitializedKey, "1");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to apply first-run auto-start default");
        }
    }

    private void TryActivateFirstInstance()
    {
        // Returns the first process with the same name other than this one, or -1 when none is
        // found.
        static int ProcessIdOfFirstInstance()
        {
            var current = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(current.ProcessName))
            {
                if (p.Id != current.Id) return p.Id;
            }
            return -1;
        }

        try { AllowSetForegroundWindow(ProcessIdOfFirstInstance()); } catch { /* best effort */ }
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unhandled UI-thread exception");
        // Marking it handled stops WPF from ending the process; the exception is only logged.
        e.Handled = true; // keep the tray app alive
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            // This handler cannot prevent termination; it only records the exception first.
            Log.Fatal(ex, "Unhandled non-UI exception (IsTerminating={IsTerminating})", e.IsTerminating);
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unobserved task exception");
        // Marking the exception observed stops it from being raised again.
        e.SetObserved();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("SchoolBell.Windows shutting down");
        // The tray is disposed first so its icon goes away while the rest of shutdown runs.
        _tray?.Dispose();
        _tray = null;

        if (_host is not null)
        {
            // This blocks the UI thread for up to five seconds while hosted services stop.
            _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
        _host?.Dispose();
        // Flushing comes after the host stops so messages logged while services stop are written.
        Log.CloseAndFlush();

        if (_ownsMutex)
        {
            // Releasing an un-owned mutex would throw.
            _singleInstanceMutex?.ReleaseMutex();
        }
        // Both owners and non-owners dispose their handle.
        _singleInstanceMutex?.Dispose();

        base.OnExit(e);
    }
}
