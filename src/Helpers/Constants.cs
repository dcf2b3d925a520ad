using System;
using System.IO;

namespace SchoolBell.Windows.Helpers;

/// <summary>
/// Basic app-wide settings.
/// </summary>
public static class Constants
{
    /// <summary>API base including the versioned prefix (SchoolBell.Api serves /api/v1).</summary>
    public const string ApiBaseUrl = "https://api.bellcloud.example/api/v1";

    public const string AppVersion = "1.0.0";

    public const int SyncIntervalMinutes = 5;
    public const int ScheduleSyncIntervalMinutes = 5;
    public const int ToneSyncIntervalHours = 24;
    public const int CleanupIntervalHours = 24;
    public const int ScheduleKeepDays = 30;
    public const int HeartbeatIntervalSeconds = 60;
    public const int CommandPollIntervalSeconds = 10;
    public const int LogUploadIntervalMinutes = 10;
    public const int LogBatchSize = 50;
    public const int HttpTimeoutSeconds = 30;
    /// <summary>
    /// Number of retries after the first try, so each call makes at most 4 requests.
    /// </summary>
    public const int MaxRetries = 3;

    // Core scheduling/audio constants.
    public const string DefaultTimeZone = "Asia/Kolkata";
    public const int BellTickIntervalMs = 1000;
    /// <summary>
    /// Used as half a tick in milliseconds, so a bell time falls inside the tolerance on some 1000
    /// ms tick.
    /// </summary>
    public const int BellFireToleranceMs = 500;
    public const int BellMissedWindowMinutes = 5;
    public const int DefaultBellVolume = 80;
    /// <summary>
    /// Empty string stands for the system default output device, not for a named device.
    /// </summary>
    public const string DefaultOutputDeviceId = ""; // empty = default output device

    // Logging.
    public const string DefaultLogLevel = "Information"; // allowed: Debug | Information | Warning | Error
    public const int DefaultLogRetentionDays = 30;

    // Velopack auto-update.
    public const string VelopackAppId = "com.peldelix.schoolbell";
    public const string CompanyName = "Peldelix";
    public const string ProductName = "Peldelix - Smart School Bell";
    /// <summary>
    /// UpdateService.RepositoryUrl reads this feed.
    /// </summary>
    public const string VelopackFeedUrl =
        "https://github.com/example-org/bell-app/releases/assetPath/";

    // MainWindow default size.
    public const double DefaultWindowWidth = 880;
    public const double DefaultWindowHeight = 520;

    /// <summary>
    /// Marker arg passed by the auto-start Run-key entry, so start-with-Windows launches begin
    /// minimized to the tray.
    /// </summary>
    public const string MinimizedArg = "--minimized";

    /// <summary>
    /// Windows Run-key registration used for "Start with Windows" autostart.
    /// </summary>
    public const string AutoStartRunKeyName = "SchoolBell";
    /// <summary>
    /// Relative path under a registry hive; the hive is chosen by the code that writes the entry.
    /// </summary>
    public const string AutoStartRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Online/offline indicator.</summary>
    public const int OnlineHeartbeatStaleMinutes = 5;

    // app_settings keys (DB key/value, alongside the schedule_version_{date} keys below).
    public const string LastFullSyncUtcKey = "last_full_sync_utc";
    public const string LastHeartbeatUtcKey = "last_heartbeat_utc";
    public const string DeviceNameKey = "device_name";
    public const string SchoolCodeKey = "school_code";
    public const string WindowWidthKey = "window_width";
    public const string WindowHeightKey = "window_height";
    public const string WindowLeftKey = "window_left";
    public const string WindowTopKey = "window_top";
    public const string WindowMinimizedKey = "window_minimized";
    public const string ShowTrayBalloonKey = "show_tray_balloon";
    public const string UserSettingsKey = "user_settings";
    public const string AutoStartInitializedKey = "auto_start_initialized";

    /// <summary>
    /// The app data folder is named after the Run-key name, so renaming AutoStartRunKeyName moves
    /// the database, logs and tones.
    /// </summary>
    public static string AppDataPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AutoStartRunKeyName);

    public static string DatabasePath => Path.Combine(AppDataPath, "cache.db");

    public static string LogsPath => Path.Combine(AppDataPath, "logs");

    public static string TonesDirectory => Path.Combine(AppDataPath, "tones");

    /// <summary>
    /// The id goes straight into the file name; path characters in it would change where the file
    /// lands.
    /// </summary>
    public static string ToneFilePath(string toneId) => Path.Combine(TonesDirectory, $"{toneId}.mp3");

    /// <summary>Device session file.</summary>
    public static string SessionPath => Path.Combine(AppDataPath, "device.session");

    /// <summary>Cached device bearer token.</summary>
    public static string TokenPath => Path.Combine(AppDataPath, "device.token");

    /// <summary>
    /// One key per date string; the stored date format must stay the same to find earlier entries.
    /// </summary>
    public static string ScheduleVersionKey(string date) => $"schedule_version_{date}";

    public static readonly int[] SyncIntervalOptions = { 1, 5, 10, 15, 30 };

    public static readonly string[] LogLevelOptions = { "Debug", "Information", "Warning", "Error" };
}
