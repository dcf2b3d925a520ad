using System.Globalization;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using Serilog;

namespace SchoolBell.Windows.Services;

/// <summary>
/// Brings the bell schedule and the tone files from the bell service into the local cache, so the
/// bells ring from the cache whether or not the PC is online.
/// </summary>
public sealed class SyncService : PollingService, ISyncService
{
    /// <summary>
    /// How often the loop looks at what is due; the sync intervals themselves are minutes or hours.
    /// </summary>
    private const int LoopIntervalSeconds = 5;

    private readonly IApiService _api;
    private readonly ILocalCache _cache;
    private readonly IConnectivityService _connectivity;
    private readonly ISettingsService _settings;
    private readonly ITimerProvider _timer;
    private readonly ILogger _logger;

    // Null until the first pass of a session, which runs the startup sync.
    private DateTime? _lastScheduleSync;
    private DateTime _lastToneSync;
    private DateTime? _lastCleanup;

    public SyncService(IApiService api, ILocalCache cache, IConnectivityService connectivity, ISettingsService settings, ITimerProvider timer, ILogger logger)
        : base(api, timer, logger, TimeSpan.FromSeconds(LoopIntervalSeconds))
    {
        _api = api;
        _cache = cache;
        _connectivity = connectivity;
        _settings = settings;
        _timer = timer;
        _logger = logger;
        _connectivity.ConnectivityChanged += OnConnectivityChanged;
        // A new sign-in starts with the startup sync again.
        _api.SessionEnded += (_, _) => _lastScheduleSync = null;
    }

    public bool IsOnline => _connectivity.IsOnline;

    public event EventHandler<ScheduleUpdatedEventArgs>? ScheduleUpdated;
    public event EventHandler<TonesUpdatedEventArgs>? TonesUpdated;

    public Task FullSyncAsync(CancellationToken cancellationToken = default) => FullSyncCoreAsync(force: false, cancellationToken);

    public Task ForceFullSyncAsync(CancellationToken cancellationToken = default) => FullSyncCoreAsync(force: true, cancellationToken);

    public Task ToneSyncAsync(CancellationToken cancellationToken = default) => ToneSyncCoreAsync(force: false, cancellationToken);

    public async Task IncrementalSyncAsync(CancellationToken cancellationToken = default)
    {
        var today = DateKey(await TodayAsync(cancellationToken));
        var cachedVersion = await _cache.GetScheduleVersionAsync(today, cancellationToken);
        var day = await _api.GetScheduleTodayAsync(cachedVersion == 0 ? null : cachedVersion, cancellationToken);
        // No body means 304: the cached day is current.
        if (day is null) return;

        await SaveDayAsync(day, cancellationToken);
        RaiseScheduleUpdated([day.Date]);
    }

    public async Task ImmediateSyncAsync(CancellationToken cancellationToken = default)
    {
        await IncrementalSyncAsync(cancellationToken);
        await ToneSyncAsync(cancellationToken);
    }

    protected override async Task PollAsync(CancellationToken cancellationToken)
    {
        var now = _timer.UtcNow;
        var settings = await _settings.GetUserSettingsAsync(cancellationToken);
        // Each time is taken before its sync runs, so a failing sync waits for its next interval.
        if (_lastScheduleSync is null)
        {
            _lastScheduleSync = now;
            if (settings.AutoSyncOnStartup)
            {
                _lastToneSync = now;
                await FullSyncAsync(cancellationToken);
            }
            else
            {
                await IncrementalSyncAsync(cancellationToken);
            }
        }
        else if (now - _lastScheduleSync >= TimeSpan.FromMinutes(settings.SyncIntervalMinutes))
        {
            _lastScheduleSync = now;
            await IncrementalSyncAsync(cancellationToken);
        }

        if (now - _lastToneSync >= TimeSpan.FromHours(Constants.ToneSyncIntervalHours))
        {
            _lastToneSync = now;
            await ToneSyncAsync(cancellationToken);
        }

        if (_lastCleanup is null || now - _lastCleanup >= TimeSpan.FromHours(Constants.CleanupIntervalHours))
        {
            _lastCleanup = now;
            await _cache.CleanupOldSchedulesAsync(Constants.ScheduleKeepDays, cancellationToken);
        }
    }

    private async Task FullSyncCoreAsync(bool force, CancellationToken cancellationToken)
    {
        var today = await TodayAsync(cancellationToken);
        var days = await _api.GetScheduleRangeAsync(today, today.AddDays(6), cancellationToken);
        var changed = new List<string>();
        foreach (var day in days)
        {
            if (!force && day.ScheduleVersion == await _cache.GetScheduleVersionAsync(day.Date, cancellationToken)) continue;
            await SaveDayAsync(day, cancellationToken);
            changed.Add(day.Date);
        }

        await ToneSyncCoreAsync(force, cancellationToken);
        await _cache.SetSettingAsync(Constants.LastFullSyncUtcKey, _timer.UtcNow.ToString("o"), cancellationToken);
        _logger.Information("[sync] Full sync{Force}: {Changed} of {Count} day(s) changed", force ? " (forced)" : string.Empty, changed.Count, days.Count);
        if (changed.Count > 0) RaiseScheduleUpdated(changed);
    }

    /// <summary>
    /// With force, every tone is downloaded again without its ETag.
    /// </summary>
    private async Task ToneSyncCoreAsync(bool force, CancellationToken cancellationToken)
    {
        var manifest = await _api.GetTonesAsync(cancellationToken);
        foreach (var tone in manifest.Items)
        {
            var path = Constants.ToneFilePath(tone.Id);
            // The ETag is only worth sending while the file it describes is still on disk.
            var etag = !force && File.Exists(path) ? (await _cache.GetToneAsync(tone.Id, cancellationToken))?.Etag : null;
            var result = await _api.DownloadToneAsync(tone.Id, etag, path, cancellationToken);
            tone.Etag = result.Etag;
            await _cache.SaveToneMetadataAsync(tone, path, cancellationToken);
        }

        var current = manifest.Items.Select(t => t.Id).ToHashSet();
        foreach (var stale in (await _cache.GetAllTonesAsync(cancellationToken)).Where(t => !current.Contains(t.Id)))
        {
            if (File.Exists(stale.FilePath)) File.Delete(stale.FilePath);
            await _cache.DeleteToneAsync(stale.Id, cancellationToken);
        }

        TonesUpdated?.Invoke(this, new TonesUpdatedEventArgs(manifest.Items.Count));
    }

    private async Task SaveDayAsync(ScheduleDay day, CancellationToken cancellationToken)
    {
        await _cache.SaveScheduleAsync(day, cancellationToken);
        await _cache.SetScheduleVersionAsync(day.Date, day.ScheduleVersion, cancellationToken);
    }

    /// <summary>
    /// Today in the school's timezone: the cached day's, else the default, as the dashboard reckons it.
    /// </summary>
    private async Task<DateTime> TodayAsync(CancellationToken cancellationToken)
    {
        var now = _timer.UtcNow;
        var guess = TimeZoneHelper.ToLocal(now, Constants.DefaultTimeZone).Date;
        var cached = await _cache.GetScheduleAsync(DateKey(guess), cancellationToken);
        return string.IsNullOrWhiteSpace(cached?.Timezone) ? guess : TimeZoneHelper.ToLocal(now, cached.Timezone).Date;
    }

    private void RaiseScheduleUpdated(IReadOnlyList<string> dates) =>
        ScheduleUpdated?.Invoke(this, new ScheduleUpdatedEventArgs(dates));

    private async void OnConnectivityChanged(object? sender, bool online)
    {
        // Catch up at once when the network comes back, rather than at the next interval.
        if (!online || !_api.IsAuthenticated) return;
        try
        {
            await ImmediateSyncAsync();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "[sync] Sync after reconnect failed");
        }
    }

    private static string DateKey(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
