/*
 * Shell view model that switches between the login and dashboard screens and keeps a connection
 * and sync status bar current. InitializeAsync subscribes to login property changes, connectivity
 * changes and session-ended events, starts a background status loop that refreshes every 5
 * seconds, and then initializes login. Each refresh reads the last full-sync and heartbeat
 * timestamps and the pending log count from the local cache. It takes the newer of the two
 * timestamps as the signal, computes a connection state from it, and writes the bound properties
 * on the UI thread. ShutdownAsync removes those subscriptions, stops the dashboard and cancels the
 * loop.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Services;
using Serilog;

namespace SchoolBell.Windows.ViewModels;

public partial class MainShellViewModel : ObservableObject
{
    private readonly LoginViewModel _login;
    private readonly DashboardViewModel _dashboard;
    private readonly IConnectivityService _connectivity;
    private readonly IApiService _api;
    private readonly ILocalCache _cache;
    private readonly ILogger _logger;

    /// <summary>
    /// Cancels the status loop; null before InitializeAsync and after ShutdownAsync.
    /// </summary>
    private CancellationTokenSource? _statusCts;
    /// <summary>
    /// Set when the dashboard is shown and cleared on return to login; passed to
    /// ConnectionEvaluator as the session start.
    /// </summary>
    private DateTime? _sessionOpenedUtc;
    /// <summary>
    /// Starts at the enum's default value, so a first computed state equal to that default is not
    /// logged.
    /// </summary>
    private ConnectionState _lastLoggedState;

    [ObservableProperty]
    private object currentScreen = default!;

    [ObservableProperty]
    private string connectionText = "Idle";

    [ObservableProperty]
    private ConnectionState connectionState;

    [ObservableProperty]
    private bool isLoggedIn;

    [ObservableProperty]
    private string syncStatusText = "Not connected";

    [ObservableProperty]
    private string lastSyncText = string.Empty;

    [ObservableProperty]
    private int pendingLogsCount;

    [ObservableProperty]
    private string deviceName = string.Empty;

    [ObservableProperty]
    private bool showLogout;

    public string Version => Constants.AppVersion;

    public MainShellViewModel(
        LoginViewModel login,
        DashboardViewModel dashboard,
        IConnectivityService connectivity,
        IApiService api,
        ILocalCache cache,
        ILogger logger)
    {
        _login = login;
        _dashboard = dashboard;
        _connectivity = connectivity;
        _api = api;
        _cache = cache;
        _logger = logger;
    }

    public async Task InitializeAsync()
    {
        CurrentScreen = _login;

        _login.PropertyChanged += OnLoginPropertyChanged;
        _connectivity.ConnectivityChanged += OnConnectivityChanged;
        _api.SessionEnded += OnSessionEnded;

        _statusCts = new CancellationTokenSource();
        // Not awaited, and started before login initializes so the status bar updates while the
        // login screen is up; the loop handles its own exceptions.
        _ = RunStatusLoopAsync(_statusCts.Token);

        await _login.InitializeAsync();

        if (_login.IsLoggedIn)
        {
            ShowDashboard();
        }
    }

    public async Task ShutdownAsync()
    {
        _login.PropertyChanged -= OnLoginPropertyChanged;
        _connectivity.ConnectivityChanged -= OnConnectivityChanged;
        _api.SessionEnded -= OnSessionEnded;

        await _dashboard.StopAsync();

        // The field is cleared before cancelling, so a second ShutdownAsync call skips Cancel and
        // Dispose.
        var cts = _statusCts;
        _statusCts = null;
        if (cts is not null)
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    [RelayCommand]
    private void Logout()
    {
        // The shell does not switch screens here; it reacts when LoginViewModel raises the
        // IsLoggedIn change, which leads to ShowLogin.
        _login.LogoutCommand.Execute(null);
    }

    private void OnLoginPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsLoggedIn changes move the shell between screens.
        if (e.PropertyName != nameof(LoginViewModel.IsLoggedIn))
        {
            return;
        }

        if (_login.IsLoggedIn)
        {
            ShowDashboard();
        }
        else
        {
            ShowLogin();
        }
    }

    private void ShowDashboard()
    {
        DeviceName = _login.DeviceName;
        ShowLogout = true;
        IsLoggedIn = true;
        _sessionOpenedUtc = DateTime.UtcNow;
        CurrentScreen = _dashboard;
        _dashboard.Start();
        // Refreshes at once instead of waiting up to 5 seconds for the next loop tick.
        _ = RefreshStatusAsync();
    }

    private void ShowLogin()
    {
        // Not awaited, so the login screen appears without waiting for the dashboard to stop.
        _ = _dashboard.StopAsync();
        DeviceName = string.Empty;
        ShowLogout = false;
        IsLoggedIn = false;
        _sessionOpenedUtc = null;
        CurrentScreen = _login;
        _ = RefreshStatusAsync();
    }

    private void OnSessionEnded(object? sender, EventArgs e)
    {
        // The event can arrive off the UI thread. A forced logout changes IsLoggedIn, which in
        // turn shows the login screen.
        Ui(() => _login.ForceLogout("Session expired — please reconnect."));
    }

    private void OnConnectivityChanged(object? sender, bool online)
    {
        // Adds an immediate refresh outside the 5-second cycle; the refresh reads IsOnline itself.
        _ = RefreshStatusAsync();
    }

    private async Task RunStatusLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await RefreshStatusAsync();
                // Cancellation makes the delay throw OperationCanceledException, which ends the
                // loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        catch (OperationCanceledException)
        {
            // expected
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Shell status loop terminated");
        }
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            var online = _connectivity.IsOnline;
            // Uses CancellationToken.None, so these reads are not tied to the loop's token.
            var lastSyncRaw = await _cache.GetSettingAsync(Constants.LastFullSyncUtcKey, CancellationToken.None);
            var lastBeatRaw = await _cache.GetSettingAsync(Constants.LastHeartbeatUtcKey, CancellationToken.None);
            var pending = await _cache.GetPendingLogCountAsync(CancellationToken.None);

            // A missing or unparseable value becomes null rather than failing the refresh.
            var lastSyncUtc = TryParseUtc(lastSyncRaw, out var lastSyncDt) ? lastSyncDt : (DateTime?)null;
            var heartbeatUtc = TryParseUtc(lastBeatRaw, out var beatDt) ? beatDt : (DateTime?)null;
            // Example: last sync at 10:00 and heartbeat at 10:04 give a signal of 10:04, so a
            // recent heartbeat alone counts as fresh contact.
            var signalUtc = MaxUtc(lastSyncUtc, heartbeatUtc);

            var state = ConnectionEvaluator.Compute(
                loggedIn: IsLoggedIn,
                online: online,
                lastSyncUtc: signalUtc,
                sessionOpenedUtc: _sessionOpenedUtc,
                staleWindow: TimeSpan.FromMinutes(Constants.OnlineHeartbeatStaleMinutes),
                nowUtc: DateTime.UtcNow);

            var status = FormatStatus(IsLoggedIn, state, signalUtc);

            LogStateTransition(state, signalUtc);

            // Every bound property is written through the dispatcher so WPF bindings see changes
            // on the UI thread.
            Ui(() =>
            {
                ConnectionState = state;
                ConnectionText = state switch
                {
                    ConnectionState.Online => "Online",
                    ConnectionState.Offline => "Offline",
                    _ => "Idle",
                };
                PendingLogsCount = pending;
                LastSyncText = status.LastSyncText;
                SyncStatusText = status.SyncText;
            });
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level, and the next loop tick tries again.
            _logger.Debug(ex, "Status refresh failed");
        }
    }

    private void LogStateTransition(ConnectionState state, DateTime? heartbeatUtc)
    {
        // Only logs changes of state, so repeated refreshes in the same state stay quiet.
        if (state == _lastLoggedState)
        {
            return;
        }

        _lastLoggedState = state;

        // States other than Online and Offline update _lastLoggedState but write no log entry.
        if (state == ConnectionState.Offline)
        {
            _logger.Information("[status] Heartbeat timeout — Device=Offline (last was {Utc:O})", heartbeatUtc);
        }
        else if (state == ConnectionState.Online)
        {
            _logger.Information("[status] Device=Online (heartbeat fresh, last was {Utc:O})", heartbeatUtc);
        }
    }

    private static (string LastSyncText, string SyncText) FormatStatus(
        bool loggedIn, ConnectionState state, DateTime? lastSyncUtc)
    {
        // When logged out, the timestamp is ignored and the last-sync text is blank.
        if (!loggedIn)
        {
            return (string.Empty, "Not connected");
        }

        if (lastSyncUtc is not null)
        {
            var detail = state == ConnectionState.Online ? "Cloud sync active" : "Offline — cached";
            return ($"Last sync: {Relative(lastSyncUtc.Value)}", detail);
        }

        // Logged in but with no timestamp yet.
        var waiting = state == ConnectionState.Online
            ? "Waiting for first sync…"
            : "Offline — no data yet";
        return (string.Empty, waiting);
    }

    private static string Relative(DateTime utc)
    {
        // Example: 30 seconds gives "just now", and 90 minutes gives TotalHours 1.5, shown as "1 h
        // ago". A future timestamp gives a negative difference, so it also shows "just now".
        var diff = DateTime.UtcNow - utc;
        if (diff.TotalMinutes < 1)
        {
            return "just now";
        }

        if (diff.TotalHours < 1)
        {
            return $"{(int)diff.TotalMinutes} min ago";
        }

        if (diff.TotalDays < 1)
        {
            return $"{(int)diff.TotalHours} h ago";
        }

        return $"{(int)diff.TotalDays} d ago";
    }

    private static bool TryParseUtc(string? raw, out DateTime utc)
    {
        // A null provider means the current culture. Strings without an offset are taken as UTC,
        // and strings with one are converted to UTC. Null input returns false.
        return DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out utc);
    }

    private static DateTime? MaxUtc(DateTime? a, DateTime? b)
    {
        if (a is null)
        {
            return b;
        }

        if (b is null)
        {
            return a;
        }

        // When both are equal, b is returned, which is the same instant.
        return a.Value > b.Value ? a : b;
    }

    private static void Ui(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline when there is no WPF Application or when the caller is already on the UI
        // thread. Otherwise Invoke blocks the caller until the action has run on the dispatcher.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

}
