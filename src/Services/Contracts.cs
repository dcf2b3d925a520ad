/*
 * Declares the contracts between the client's services and gives no implementations. The API
 * service covers credential login, session restore, schedule and tone fetches, command polling and
 * acknowledgement, heartbeats and log uploads. The local cache keeps schedules with per-date
 * versions, tone metadata, key-value settings and a queue of pending logs. Sync and scheduler
 * services raise events for updated schedules, updated tones and fired bells. The audio player
 * plays one tone file with a repeat count, gap and volume, and audio outputs come from a factory
 * keyed by device number.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SchoolBell.Windows.Models;

namespace SchoolBell.Windows.Services;

public interface IApiService
{
    Task<CredentialLoginResponse> LoginWithCredentialsAsync(string schoolCode, string email, string password, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns only a bool, unlike credential login, which returns a full response object.
    /// </summary>
    Task<bool> RestoreSessionAsync(CancellationToken cancellationToken = default);

    bool IsAuthenticated { get; }
    bool IsInOfflineMode { get; }
    string DeviceName { get; }
    string SchoolCode { get; }

    event EventHandler? SessionEnded;

    /// <summary>
    /// The nullable version lets a caller request today's schedule with or without a known version.
    /// ILocalCache stores an int version per date string.
    /// </summary>
    Task<ScheduleDay> GetScheduleTodayAsync(int? version, CancellationToken cancellationToken = default);
    /// <summary>
    /// Range bounds are DateTime values here and in ILocalCache, while single days in the cache are
    /// keyed by a date string.
    /// </summary>
    Task<List<ScheduleDay>> GetScheduleRangeAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default);
    Task<ToneManifest> GetTonesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable etag allows a download with or without a stored entity tag. ToneDownloadStatus
    /// has Downloaded and NotModified values.
    /// </summary>
    Task<ToneDownloadResult> DownloadToneAsync(string toneId, string? etag, string destFilePath, CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
    Task<List<Command>> GetPendingCommandsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Status is a plain string, and CommandAckStatus supplies FIRED, SKIPPED and ERROR for it. The
    /// error text is optional.
    /// </summary>
    Task AckCommandAsync(string commandId, string status, string? error = null, CancellationToken cancellationToken = default);
    Task SendHeartbeatAsync(string version, string status, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same LogEntry type that ILocalCache queues and returns, so pending logs can be
    /// passed straight in.
    /// </summary>
    Task<LogBatchResponse> UploadLogsAsync(IReadOnlyList<LogEntry> logs, CancellationToken cancellationToken = default);
}

public interface ILocalCache
{
    Task SaveScheduleAsync(ScheduleDay schedule, CancellationToken cancellationToken = default);
    Task<ScheduleDay?> GetScheduleAsync(string date, CancellationToken cancellationToken = default);
    Task<List<ScheduleDay>> GetScheduleRangeAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default);
    /// <summary>
    /// Versions are stored apart from the schedule itself, as an int per date string.
    /// </summary>
    Task<int> GetScheduleVersionAsync(string date, CancellationToken cancellationToken = default);
    Task SetScheduleVersionAsync(string date, int version, CancellationToken cancellationToken = default);
    Task CleanupOldSchedulesAsync(int keepDays, CancellationToken cancellationToken = default);
    Task SaveToneMetadataAsync(Tone tone, string filePath, CancellationToken cancellationToken = default);
    Task<CachedTone?> GetToneAsync(string toneId, CancellationToken cancellationToken = default);
    Task<List<CachedTone>> GetAllTonesAsync(CancellationToken cancellationToken = default);
    Task DeleteToneAsync(string toneId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Settings are string key-value pairs, and the nullable return lets a missing key yield null.
    /// </summary>
    Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default);
    Task SetSettingAsync(string key, string value, CancellationToken cancellationToken = default);
    Task<int> GetPendingLogCountAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The pending-log queue works in three steps: enqueue an entry, read up to limit pending
    /// entries, then mark each one sent by its id.
    /// </summary>
    Task EnqueueLogAsync(LogEntry log, CancellationToken cancellationToken = default);
    Task<List<LogEntry>> GetPendingLogsAsync(int limit, CancellationToken cancellationToken = default);
    Task MarkLogSentAsync(string logId, CancellationToken cancellationToken = default);
}

public interface ISyncService
{
    bool IsOnline { get; }

    event EventHandler<ScheduleUpdatedEventArgs>? ScheduleUpdated;
    event EventHandler<TonesUpdatedEventArgs>? TonesUpdated;

    Task FullSyncAsync(CancellationToken cancellationToken = default);
    Task IncrementalSyncAsync(CancellationToken cancellationToken = default);
    Task ToneSyncAsync(CancellationToken cancellationToken = default);
    Task ImmediateSyncAsync(CancellationToken cancellationToken = default);
    Task ForceFullSyncAsync(CancellationToken cancellationToken = default);
}

public interface IBellScheduler
{
    event EventHandler<BellFiredEventArgs>? BellFired;

    /// <summary>
    /// Startup and tick are separate calls, so a host can run startup once and then drive ticks
    /// from its own loop.
    /// </summary>
    Task StartupAsync(CancellationToken cancellationToken = default);
    Task RunTickAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Records a bell or command outcome: written to the app log and queued for upload.
/// </summary>
public interface ILoggerService
{
    Task LogAsync(LogEntry entry, CancellationToken cancellationToken = default);
}

public interface IAudioPlayer
{
    bool IsPlaying { get; }
    /// <summary>
    /// Volume is an int here and in PlayToneAsync, but IAudioOutput.SetVolume takes a float, so
    /// code that passes volume between them must convert it.
    /// </summary>
    int MasterVolume { get; set; }
    int OutputDeviceNumber { get; set; }

    event EventHandler<PlaybackStateChangedEventArgs>? StateChanged;

    Task PlayToneAsync(string filePath, int repeatCount, double gapSeconds, int volume, CancellationToken cancellationToken = default);
    Task StopAsync();
}

/// <summary>
/// Each output is IDisposable, so whoever holds one is responsible for disposing it.
/// </summary>
public interface IAudioOutput : IDisposable
{
    /// <summary>
    /// Receives the NAudio wave source that the output will play.
    /// </summary>
    void Init(NAudio.Wave.IWaveProvider source);
    void Play();
    void Stop();
    void SetVolume(float volume);
    Task WaitForCompletionAsync(CancellationToken cancellationToken = default);
}

public interface IAudioOutputFactory
{
    /// <summary>
    /// deviceNumber defaults to -1 when omitted. It is an int, like
    /// IAudioPlayer.OutputDeviceNumber.
    /// </summary>
    IAudioOutput Create(int deviceNumber = -1);
}

public interface IAudioDeviceService
{
    IReadOnlyList<AudioOutputDevice> Enumerate();
}

public interface ISettingsService
{
    Task<WindowStateSnapshot> GetWindowSnapshotAsync(CancellationToken cancellationToken = default);
    Task SaveWindowSnapshotAsync(WindowStateSnapshot snapshot, CancellationToken cancellationToken = default);
    Task<bool> GetShowTrayBalloonAsync(CancellationToken cancellationToken = default);
    Task SetShowTrayBalloonAsync(bool show, CancellationToken cancellationToken = default);
    Task<UserSettings> GetUserSettingsAsync(CancellationToken cancellationToken = default);
    Task SaveUserSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default);
}

public interface IConnectivityService
{
    bool IsOnline { get; }
    /// <summary>
    /// Besides the IsOnline property, the change event carries a bool argument.
    /// </summary>
    event EventHandler<bool>? ConnectivityChanged;
}

public interface ITokenStore
{
    /// <summary>
    /// The result is nullable, so callers must handle the case where no session is stored.
    /// </summary>
    Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
    Task<bool> HasValidSessionAsync(CancellationToken cancellationToken = default);
}

public interface ITrayService : IDisposable
{
    event EventHandler? OpenRequested;
    event EventHandler? SettingsRequested;
    event EventHandler? ExitRequested;

    void Initialize();
    void ShowBalloon(string title, string message);
    void SetToolTip(string text);
}

/// <summary>
/// Putting the clock and delay behind an interface lets time-driven code run against any
/// implementation, such as a test clock.
/// </summary>
public interface ITimerProvider
{
    DateTime UtcNow { get; }
    Task DelayAsync(int millisecondsDelay, CancellationToken cancellationToken = default);
}

public interface IHeartbeatService
{
    /// <summary>
    /// Each single-call service returns a result: a bool here, and an int for log flush and command
    /// processing. Repeating the call is left to the caller.
    /// </summary>
    Task<bool> SendOnceAsync(CancellationToken cancellationToken = default);
}

public interface ILogUploadService
{
    event EventHandler<LogsUploadedEventArgs>? LogsUploaded;

    Task<int> FlushAsync(CancellationToken cancellationToken = default);
}

public interface IAutoStartService
{
    bool IsEnabled();
    void Enable();
    void Disable();
}

public interface ICommandQueueService
{
    event EventHandler<CommandFiredEventArgs>? CommandFired;

    Task<int> ProcessOnceAsync(CancellationToken cancellationToken = default);
}

public interface IUpdateService
{
    /// <summary>
    /// Callers can read SupportsUpdates before they check, download or restart.
    /// </summary>
    bool SupportsUpdates { get; }

    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
    Task<bool> DownloadAsync(CancellationToken cancellationToken = default);
    void RestartToApply();
}
