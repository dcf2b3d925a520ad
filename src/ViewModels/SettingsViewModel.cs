/*
 * Presents and edits user preferences, tests connectivity, runs manual sync and update checks, and
 * plays a test bell for the Settings page. InitializeAsync copies stored settings and the current
 * auto-start state into observable properties, then pushes volume and output device to the audio
 * player. After that, each preference change handler applies its value where needed and saves a
 * fresh snapshot from BuildSettings. The shared _isLoading flag lets bulk writes in
 * InitializeAsync, ResetToDefaultsAsync and the auto-start resync bypass those handlers, so
 * settings are applied and saved once at the end instead of once per property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using SchoolBell.Windows.Services;

namespace SchoolBell.Windows.ViewModels;

/// <summary>
/// Backs the Settings page: audio output, volume, sync, startup, logging and
/// about/update commands. Preference changes save instantly.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Injected collaborators; none are replaced after construction, and this class never disposes
    /// them.
    /// </summary>
    private readonly IAutoStartService _autoStart;
    private readonly ISettingsService _settings;
    private readonly IApiService _api;
    private readonly IAudioPlayer _player;
    private readonly IAudioDeviceService _devices;
    private readonly ISyncService _sync;
    private readonly ILocalCache _cache;
    private readonly IUpdateService _update;
    private readonly ILogger _logger;

    // Suppress save/apply side effects while the view is being populated or while
    // Reset to Defaults writes several properties at once.
    private bool _isLoading;

    public SettingsViewModel(
        IAutoStartService autoStart,
        ISettingsService settings,
        IApiService api,
        IAudioPlayer player,
        IAudioDeviceService devices,
        ISyncService sync,
        ILocalCache cache,
        IUpdateService update,
        ILogger logger)
    {
        _autoStart = autoStart;
        _settings = settings;
        _api = api;
        _player = player;
        _devices = devices;
        _sync = sync;
        _cache = cache;
        _update = update;
        _logger = logger;
    }

    public string Version => Constants.AppVersion;

    public string ProductName => Constants.ProductName;

    /// <summary>
    /// Plain property replaced as a whole in InitializeAsync; it stays an empty array until then,
    /// so bindings must be refreshed by hand.
    /// </summary>
    public IReadOnlyList<AudioOutputDevice> Devices { get; private set; } = Array.Empty<AudioOutputDevice>();

    // ----- About -----

    [ObservableProperty] private string deviceName = string.Empty;

    [ObservableProperty] private string schoolCode = string.Empty;

    /// <summary>"Success" or "Failed" after a connection test; empty before.</summary>
    [ObservableProperty] private string connectionTestStatus = string.Empty;

    /// <summary>
    /// Shared by TestConnectionAsync and SyncNowAsync, so a sync result replaces the last
    /// connection test text while leaving its status as it was.
    /// </summary>
    [ObservableProperty] private string connectionTestMessage = string.Empty;

    // ----- Audio -----

    [ObservableProperty] private string outputDeviceId = Constants.DefaultOutputDeviceId;

    /// <summary>
    /// Stored unclamped; it is limited to 0 to 100 only when pushed to the player, so 130 here
    /// gives the player 100 but is saved as 130.
    /// </summary>
    [ObservableProperty] private int masterVolume = Constants.DefaultBellVolume;

    // ----- Sync & Startup -----

    /// <summary>Selected sync interval in minutes, bound to the options list.</summary>
    [ObservableProperty] private int syncIntervalMinutes = Constants.SyncIntervalMinutes;

    [ObservableProperty] private bool autoSyncOnStartup = true;

    /// <summary>
    /// Tracks the startup registration itself — the state is the persistence,
    /// so no separate app setting is needed.
    /// </summary>
    [ObservableProperty] private bool autoStartEnabled;

    [ObservableProperty] private bool startMinimized;

    // ----- Tray -----

    [ObservableProperty] private bool minimizeToTray = true;

    [ObservableProperty] private bool showTrayBalloon = true;

    // ----- Logging -----

    [ObservableProperty] private string logLevel = Constants.DefaultLogLevel;

    [ObservableProperty] private int logRetentionDays = Constants.DefaultLogRetentionDays;

    // ----- Updates -----

    [ObservableProperty] private string updateMessage = string.Empty;

    /// <summary>
    /// Set only by TestConnectionAsync, SyncNowAsync and CheckForUpdatesAsync, and cleared in their
    /// finally blocks.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    public int[] SyncIntervalOptions => Constants.SyncIntervalOptions;

    public string[] LogLevelOptions => Constants.LogLevelOptions;

    /// <summary>Loads settings and the audio device list into the view.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Set before the first await so the property assignments below skip their save handlers;
        // the finally clears it even if loading the settings throws.
        _isLoading = true;
        try
        {
            var s = await _settings.GetUserSettingsAsync(cancellationToken);

            DeviceName = _api.DeviceName;
            SchoolCode = _api.SchoolCode;
            Devices = SafeEnumerateDevices();
            // Devices is a plain property read by the bindings before this point.
            OnPropertyChanged(nameof(Devices));

            OutputDeviceId = s.OutputDeviceId;
            MasterVolume = s.MasterVolume;
            SyncIntervalMinutes = s.SyncIntervalMinutes;
            AutoSyncOnStartup = s.AutoSyncOnStartup;
            StartMinimized = s.StartMinimized;
            MinimizeToTray = s.MinimizeToTray;
            ShowTrayBalloon = s.ShowTrayBalloon;
            LogLevel = s.LogLevel;
            LogRetentionDays = s.LogRetentionDays;
            // Read from the startup registration rather than the stored settings, so the checkbox
            // reflects the real state.
            AutoStartEnabled = _autoStart.IsEnabled();

            // Runs once here because the suppressed change handlers did not push volume or device
            // to the player.
            ApplyAudioSettings();
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// On any enumeration error the list falls back to one entry with an empty id, which
    /// DeviceNumberFor turns into -1.
    /// </summary>
    private IReadOnlyList<AudioOutputDevice> SafeEnumerateDevices()
    {
        try
        {
            return _devices.Enumerate();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Audio device enumeration failed");
            return new[]
            {
                new AudioOutputDevice("",
                    "System default", true)
            };
        }
    }

    private void ApplyAudioSettings()
    {
        // Example: a stored volume of -5 reaches the player as 0.
        _player.MasterVolume = Math.Clamp(MasterVolume, 0, 100);
        _player.OutputDeviceNumber = DeviceNumberFor(OutputDeviceId);
    }

    /// <summary>
    /// A numeric id such as "3" gives 3; an empty or non-numeric id gives -1.
    /// </summary>
    private static int DeviceNumberFor(string deviceId) =>
        int.TryParse(deviceId, out var number) ? number : -1;

    /// <summary>
    /// Snapshot of the saved preferences only; AutoStartEnabled, DeviceName and SchoolCode are not
    /// part of it.
    /// </summary>
    private UserSettings BuildSettings() => new()
    {
        OutputDeviceId = OutputDeviceId,
        MasterVolume = MasterVolume,
        SyncIntervalMinutes = SyncIntervalMinutes,
        AutoSyncOnStartup = AutoSyncOnStartup,
        StartMinimized = StartMinimized,
        MinimizeToTray = MinimizeToTray,
        ShowTrayBalloon = ShowTrayBalloon,
        LogLevel = LogLevel,
        LogRetentionDays = LogRetentionDays,
    };

    /// <summary>Saves the local preferences. Preference changes call this themselves.</summary>
    public async Task PersistAsync(CancellationToken cancellationToken = default)
    {
        // Errors are logged and swallowed; the change handlers discard the returned task, so a
        // failed save never reaches the UI.
        try
        {
            await _settings.SaveUserSettingsAsync(BuildSettings(), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to persist settings");
        }
    }

    [RelayCommand]
    public async Task ResetToDefaultsAsync(CancellationToken cancellationToken = default)
    {
        var defaults = UserSettings.Defaults();

        // Without the flag each of the nine assignments below would start its own save.
        _isLoading = true;
        try
        {
            OutputDeviceId = defaults.OutputDeviceId;
            MasterVolume = defaults.MasterVolume;
            SyncIntervalMinutes = defaults.SyncIntervalMinutes;
            AutoSyncOnStartup = defaults.AutoSyncOnStartup;
            StartMinimized = defaults.StartMinimized;
            MinimizeToTray = defaults.MinimizeToTray;
            ShowTrayBalloon = defaults.ShowTrayBalloon;
            LogLevel = defaults.LogLevel;
            LogRetentionDays = defaults.LogRetentionDays;
        }
        finally
        {
            _isLoading = false;
        }

        // Applied and saved once, after the flag is cleared; AutoStartEnabled is not touched by a
        // reset.
        ApplyAudioSettings();
        await PersistAsync(cancellationToken);

        // Reset only restores preferences — the registered connection and network
        // status are deliberately left untouched.
        ConnectionTestStatus = string.Empty;
        ConnectionTestMessage = string.Empty;
    }

    [RelayCommand]
    public async Task TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        // The old status is cleared first so a previous result does not show while the test runs;
        // the message is kept until replaced.
        ConnectionTestStatus = string.Empty;
        try
        {
            // Offline short-circuits without calling the API; the finally block still clears
            // IsBusy after the return.
            if (!_sync.IsOnline)
            {
                ConnectionTestStatus = "Failed";
                ConnectionTestMessage = "No network connection.";
                return;
            }

            // Any answer from the API, an empty list included, counts as a healthy connection.
            await _api.GetPendingCommandsAsync(cancellationToken);
            ConnectionTestStatus = "Success";
            ConnectionTestMessage = "Connected to https://api.peldelix.example/api/v1";
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is reported as Failed with the exception text.
            _logger.Debug(ex, "Connection test failed");
            ConnectionTestStatus = "Failed";
            ConnectionTestMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        // Errors are logged and shown in ConnectionTestMessage rather than rethrown.
        IsBusy = true;
        try
        {
            await _sync.FullSyncAsync(cancellationToken);
            ConnectionTestMessage = "Sync complete.";
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Manual sync failed");
            ConnectionTestMessage = $"Sync failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task TestBellAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var tones = await _cache.GetAllTonesAsync(cancellationToken);
            // An empty cache ends the test with a message instead of playing anything.
            if (tones.Count == 0)
            {
                UpdateMessage = "No tones are cached yet — sync first to test audio.";
                return;
            }

            // The first tone in the cache's returned order is used.
            var tone = tones[0];
            // Play at the configured master volume.
            await _player.PlayToneAsync(tone.FilePath, 1, 0d, MasterVolume, cancellationToken);
            UpdateMessage = $"Played test tone: {tone.Name}";
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Test bell failed");
            UpdateMessage = $"Test bell failed: {ex.Message}";
        }
    }

    [RelayCommand]
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        try
        {
            // With no update, a non-null Error is shown in place of the up-to-date text;
            // exceptions from the service are not caught and reach the caller after IsBusy is
            // reset.
            var result = await _update.CheckForUpdatesAsync(cancellationToken);
            UpdateMessage = result.UpdateAvailable
                ? $"Update {result.Version} is available."
                : result.Error ?? "You're up to date.";
            return result;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Passes straight through to the update service without touching IsBusy or UpdateMessage.
    /// </summary>
    public Task<bool> DownloadUpdateAsync(CancellationToken cancellationToken = default) =>
        _update.DownloadAsync(cancellationToken);

    public void RestartToApply() => _update.RestartToApply();

    [RelayCommand]
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Logout errors are logged and swallowed; DeviceName and SchoolCode here are left as
            // they were either way.
            await _api.LogoutAsync(cancellationToken);
            _logger.Information("Device disconnected from Settings");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to disconnect device");
        }
    }

    // ----- Change handlers: preferences are applied and saved as the user edits -----

    partial void OnOutputDeviceIdChanged(string value)
    {
        // Every preference handler below follows this pattern: skip while _isLoading is set,
        // otherwise apply if needed and save without awaiting.
        if (_isLoading)
        {
            return;
        }

        // The player gets the new device number before the save, so the change takes effect even
        // if saving fails.
        _player.OutputDeviceNumber = DeviceNumberFor(value);
        _ = PersistAsync();
    }

    partial void OnMasterVolumeChanged(int value)
    {
        if (_isLoading)
        {
            return;
        }

        // Same clamp as ApplyAudioSettings, so live edits and loads agree.
        _player.MasterVolume = Math.Clamp(value, 0, 100);
        _ = PersistAsync();
    }

    /// <summary>
    /// This value is only saved; nothing here applies it to running sync.
    /// </summary>
    partial void OnSyncIntervalMinutesChanged(int value)
    {
        if (!_isLoading)
        {
            _ = PersistAsync();
        }
    }

    partial void OnAutoSyncOnStartupChanged(bool value)
    {
        if (!_isLoading)
        {
            _ = PersistAsync();
        }
    }

    /// <summary>Toggling auto-start registers or unregisters it immediately.</summary>
    partial void OnAutoStartEnabledChanged(bool value)
    {
        if (_isLoading)
        {
            return;
        }

        try
        {
            // Enable or Disable runs at once; the change is not held for a save, as auto-start is
            // not in BuildSettings.
            if (value)
            {
                _autoStart.Enable();
            }
            else
            {
                _autoStart.Disable();
            }
        }
        catch (Exception ex)
        {
            // A thrown error is logged here, and the re-read below still runs.
            _logger.Error(ex, "Failed to change auto-start setting");
        }

        // A change that failed (the service logs and swallows its own errors) must not stay
        // checked, so the box shows the registration as it really is.
        _isLoading = true;
        // The flag stops this assignment from re-entering the handler and calling Enable or
        // Disable again; if the value is unchanged no change event is raised at all.
        AutoStartEnabled = _autoStart.IsEnabled();
        _isLoading = false;
    }

    partial void OnStartMinimizedChanged(bool value)
    {
        if (!_isLoading)
        {
            _ = PersistAsync();
        }
    }

    partial void OnMinimizeToTrayChanged(bool value)
    {
        if (!_isLoading)
        {
            _ = PersistAsync();
        }
    }

    partial void OnShowTrayBalloonChanged(bool value)
    {
        if (!_isLoading)
        {
            _ = PersistAsync();
        }
    }

    /// <summary>
    /// Only saved here; the handler does not reconfigure the logger.
    /// </summary>
    partial void OnLogLevelChanged(string value)
    {
        if (!_isLoading)
        {
            _ = PersistAsync();
        }
    }

    /// <summary>
    /// Only saved here; nothing in this class removes old logs.
    /// </summary>
    partial void OnLogRetentionDaysChanged(int value)
    {
        if (!_isLoading)
        {
            _ = PersistAsync();
        }
    }
}
