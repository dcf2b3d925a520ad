/*
 * Hosts the main shell view model and manages the window's lifecycle around a system-tray icon.
 * After loading, it initializes the shell, restores the saved size and position, then applies the
 * user's tray and start-minimized preferences. Closing is intercepted unless AllowClose was
 * called: the window either hides to the tray and saves its geometry, or raises ExitRequested.
 * Ctrl+comma, Ctrl+S and Ctrl+Q raise the settings request, start an incremental sync and request
 * exit, and ShowFromTray brings the window back.
 */
using SchoolBell.Windows.Services;
using SchoolBell.Windows.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Serilog;

namespace SchoolBell.Windows;

public partial class MainWindow : Window
{
    private readonly MainShellViewModel _shell;
    private readonly ISettingsService _settings;
    private readonly ITrayService _tray;
    private readonly ISyncService _sync;
    private readonly ILogger _logger;
    /// <summary>
    /// Set only by AllowClose; until then OnClosing cancels every close request.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Starts true, so a close before the preferences are read hides to the tray;
    /// ApplyWindowPreferencesAsync overwrites it from user settings.
    /// </summary>
    private bool _minimizeToTray = true;
    private bool _startMinimized;

    public event EventHandler? SettingsRequested;
    public event EventHandler? ExitRequested;

    public MainWindow(MainShellViewModel shell, ISettingsService settings, ITrayService tray, ISyncService sync, ILogger logger)
    {
        InitializeComponent();
        _shell = shell;
        _settings = settings;
        _tray = tray;
        _sync = sync;
        _logger = logger;
        DataContext = shell;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Takes effect only if called before the window is first shown, because OnSourceInitialized
    /// reads the flag when the window handle is created.
    /// </summary>
    public void PrepareForLaunch(bool startMinimized)
    {
        _startMinimized = startMinimized;
    }

    public void AllowClose()
    {
        _allowClose = true;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (_startMinimized)
            WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Geometry is restored before preferences, so ApplyWindowPreferencesAsync sees a minimized
    /// state restored from the snapshot and does not minimize again.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _shell.InitializeAsync();
        await RestoreGeometryAsync();
        await ApplyWindowPreferencesAsync();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The equality check means the shortcuts fire only with Control alone; Ctrl+Shift+S, for
        // example, is ignored.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.OemComma:
                    SettingsRequested?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Key.S:
                    // Fire-and-forget; RunManualSyncAsync catches and logs its own failures, so
                    // nothing escapes unobserved.
                    _ = RunManualSyncAsync();
                    e.Handled = true;
                    break;
                case Key.Q:
                    ExitRequested?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                    break;
            }
        }
        base.OnKeyDown(e);
    }

    private async Task RunManualSyncAsync()
    {
        try { await _sync.IncrementalSyncAsync(); }
        catch (Exception ex) { _logger.Warning(ex, "Keyboard-triggered sync failed"); }
    }

    /// <summary>
    /// Applies the two persisted window preferences once the first page has rendered:
    /// MinimizeToTray (whether close hides to the tray) and StartMinimized (whether the
    /// window comes up minimized). Done after initialization — and only when this launch
    /// wasn't already minimized into the tray.
    /// </summary>
    private async Task ApplyWindowPreferencesAsync()
    {
        try
        {
            var settings = await _settings.GetUserSettingsAsync();
            _minimizeToTray = settings.MinimizeToTray;

            // A normal launch with StartMinimized set is minimized here; a launch already
            // minimized by PrepareForLaunch or by the restored snapshot is left as it is.
            if (!_startMinimized && WindowState != WindowState.Minimized && settings.StartMinimized)
                WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Failed to read window preferences");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _shell.ShutdownAsync();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Without AllowClose the close is always cancelled, and the tray preference alone decides
        // whether the window hides or raises ExitRequested for its owner to handle.
        if (!_allowClose)
        {
            if (_minimizeToTray)
            {
                e.Cancel = true;
                Hide();
                // Runs after Hide and logs its own errors, because nothing awaits this task.
                _ = OnHiddenAsync();
            }
            else
            {
                e.Cancel = true;
                ExitRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        else
        {
            base.OnClosing(e);
        }
    }

    private async Task OnHiddenAsync()
    {
        try
        {
            await PersistGeometryAsync();
            if (await _settings.GetShowTrayBalloonAsync())
            {
                _tray.ShowBalloon("SchoolBell is still running", "It's in the notification area. Right-click the tray icon and choose Exit to quit.");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Post-hide (tray) handling failed");
        }
    }

    /// <summary>
    /// Restores the last window size/position/minimized state from settings, but never onto a
    /// screen that's missing (e.g. an unplugged external display).
    /// </summary>
    private async Task RestoreGeometryAsync()
    {
        try
        {
            var snap = await _settings.GetWindowSnapshotAsync();
            Width = snap.Width;
            Height = snap.Height;

            // Position is applied only when both coordinates were saved and the rectangle overlaps
            // the virtual desktop. For example, Left 2500 with width 800 on a single screen 1920
            // wide fails the check, so the default startup location is kept.
            if (snap.Left is { } left && snap.Top is { } top && IsOnScreen(left, top, snap.Width, snap.Height))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }

            if (snap.Minimized && WindowState != WindowState.Minimized)
                WindowState = WindowState.Minimized; // tray-minimize persisted as minimized
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to restore window geometry; using defaults");
        }
    }

    /// <summary>
    /// Exceptions from the settings service reach the caller here, unlike the tray path, which logs
    /// them.
    /// </summary>
    public Task PersistNowAsync() => PersistGeometryAsync();

    private async Task PersistGeometryAsync()
    {
        // RestoreBounds keeps the normal-state rectangle even while the window is minimized. When
        // it has no positive size, the current Width and Height are saved with no position, and
        // the next launch keeps the default location.
        var normal = RestoreBounds; // pre-minimize geometry
        var hasNormal = normal.Width > 0 && normal.Height > 0;
        var snap = new Models.WindowStateSnapshot
        {
            Width = hasNormal ? normal.Width : Width,
            Height = hasNormal ? normal.Height : Height,
            Left = hasNormal ? normal.Left : null,
            Top = hasNormal ? normal.Top : null,
            Minimized = WindowState == WindowState.Minimized,
        };
        await _settings.SaveWindowSnapshotAsync(snap);
    }

    private static bool IsOnScreen(double left, double top, double width, double height)
    {
        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var window = new Rect(left, top, width, height);
        return virtualScreen.IntersectsWith(window) && window.Right - window.Left > 0;
    }

    public void ShowFromTray()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        // Toggling Topmost pulls the window above other windows without leaving it pinned on top.
        Topmost = true;
        Topmost = false;
    }
}
