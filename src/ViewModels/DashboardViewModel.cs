using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using SchoolBell.Windows.Services;
using Serilog;

namespace SchoolBell.Windows.ViewModels;

/// <summary>
/// Backs the dashboard: a live clock, today's bell timeline, the next bell with a countdown, and
/// manual bell / sync actions. The displayed schedule is read from the local cache.
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    private readonly ILocalCache _cache;
    private readonly IAudioPlayer _audio;
    private readonly ISyncService _sync;
    private readonly ITimerProvider _timer;
    private readonly ILogger _logger;

    private CancellationTokenSource _cts;
    private string _timezone = Constants.DefaultTimeZone;
    private string _dateKey = string.Empty;

    /// <summary>Set when <see cref="ISyncService.ScheduleUpdated"/> fires so the tick loop knows to reload the
    /// schedule from cache without polling the cache on every tick.</summary>
    private int _reloadRequested;

    public DashboardViewModel(ILocalCache cache, IAudioPlayer audio, ISyncService sync, ITimerProvider timer, ILogger logger)
    {
        _cache = cache;
        _audio = audio;
        _sync = sync;
        _timer = timer;
        _logger = logger;
        _audio.StateChanged += OnPlaybackStateChanged;
    }

    [ObservableProperty]
    private string currentTimeText = "--:--";

    [ObservableProperty]
    private string currentDateText = string.Empty;

    /// <summary>Today's blocks, ordered and updated by <see cref="RunLoopAsync"/>.</summary>
    public ObservableCollection<TimelineItem> Timeline { get; } = new();

    [ObservableProperty]
    private string nextBellName = "Waiting for schedule…";

    [ObservableProperty]
    private string nextBellCountdown = "—";

    [ObservableProperty]
    private bool hasSchedule;

    [ObservableProperty]
    private bool isPlaying;

    // ---------------------------------------------------------------- lifecycle

    /// <summary>
    /// Starts the per-second update loop. Call once per view activation (and again after
    /// <see cref="StopAsync"/>); a no-op while already running.
    /// </summary>
    public void Start()
    {
        // A non-null source means a loop is already running; starting a second would double the
        // ticks and the ScheduleUpdated subscription.
        if (_cts is not null) return;

        _cts = new CancellationTokenSource();
        _sync.ScheduleUpdated += OnScheduleUpdated;
        _ = RunLoopAsync(_cts.Token);
    }

    /// <summary>Stops the update loop.</summary>
    public async Task StopAsync()
    {
        // Unsubscribed before the null check so a stop always detaches the handler, even when no
        // loop is running.
        _sync.ScheduleUpdated -= OnScheduleUpdated;

        var cts = _cts;
        if (cts is null) return;
        // Cleared before cancelling so a Start call made during the wait creates a fresh source
        // instead of returning early.
        _cts = null;

        cts.Cancel();
        try
        {
            // A short delay gives the loop time to observe cancellation; the loop task itself
            // is not awaited.
            await Task.Delay(50);
        }
        catch (TaskCanceledException)
        {
            // Ignored — already on the way out.
        }

        cts.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            await ReloadScheduleAsync(ct);
            UpdateClock();

            while (!ct.IsCancellationRequested)
            {
                await _timer.DelayAsync(1000, ct);

                // Clears the flag in the same step it is read, so an update raised while the
                // reload runs sets it again and is picked up on the following tick rather than
                // lost. A new local date (past midnight) reloads as well.
                if (Interlocked.Exchange(ref _reloadRequested, 0) == 1
                    || TimeZoneHelper.ToLocal(_timer.UtcNow, _timezone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) != _dateKey)
                {
                    await ReloadScheduleAsync(ct);
                }

                UpdateClock();
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on StopAsync.
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Dashboard update loop terminated unexpectedly");
        }
    }

    private async Task ReloadScheduleAsync(CancellationToken ct)
    {
        // Ask the cache for today's day, keyed by the date in the schedule's timezone.
        var todayDate = TimeZoneHelper.ToLocal(_timer.UtcNow, _timezone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var today = await _cache.GetScheduleAsync(todayDate, ct);

        // Falls back to the default zone when the cached day has none, so the clock always has a
        // zone to convert with. The date key above was computed with the previous zone, so a
        // different zone only takes effect on the next reload.
        _timezone = string.IsNullOrWhiteSpace(today?.Timezone) ? Constants.DefaultTimeZone : today.Timezone;
        _dateKey = todayDate;

        // Recomputed after the zone is settled so block states and the countdown use the day's own
        // zone rather than the one used for the lookup.
        var now = TimeZoneHelper.ToLocal(_timer.UtcNow, _timezone);

        Timeline.Clear();

        if (today is null || today.Events.Count == 0)
        {
            HasSchedule = false;
            NextBellName = "No schedule for today";
            NextBellCountdown = "—";
            return;
        }

        var items = new List<TimelineItem>();
        var index = 0;
        foreach (var scheduleEvent in today.Events)
        {
            index++;
            // Events whose date and time do not parse are skipped, but the index still advances,
            // so BlockId stays tied to the event's position in the cached list, e.g. e1, e3 when
            // the second fails.
            if (!TryParseLocal(today.Date, scheduleEvent.Time, out var local)) continue;

            items.Add(new TimelineItem
            {
                BlockId = $"e{index}",
                Name = scheduleEvent.Name,
                SubjectType = string.Empty,
                TimeText = scheduleEvent.Time,
                StartLocal = local,
                EndLocal = local,
                State = StateFor(local, local, now),
            });
        }

        // Cached events may be out of order; sorting here keeps the timeline chronological
        // whatever order the cache returns.
        foreach (var item in items.OrderBy(i => i.StartLocal))
        {
            Timeline.Add(item);
        }

        _logger.Information("[ui] Today's schedule bound {Count} events for date={Date}", Timeline.Count, todayDate);
        // Can be false even when events exist, if none of them parsed.
        HasSchedule = Timeline.Count > 0;
        RefreshNextBell(now);
    }

    private void UpdateClock()
    {
        var now = TimeZoneHelper.ToLocal(_timer.UtcNow, _timezone);

        CurrentTimeText = now.ToString("HH:mm:ss");
        CurrentDateText = now.ToString("dddd, d MMMM", CultureInfo.InvariantCulture);

        foreach (var block in Timeline)
        {
            block.State = StateFor(block.StartLocal, block.EndLocal, now);
        }

        RefreshNextBell(now);
    }

    private void RefreshNextBell(DateTime nowLocal)
    {
        DateTime? next = null;
        var best = string.Empty;

        foreach (var item in Timeline)
        {
            // Start and end are both offered; with equal times the start wins because a later
            // candidate must be strictly earlier to replace it.
            Consider(item.StartLocal, item.Name + " starts", nowLocal, ref next, ref best);
            Consider(item.EndLocal, item.Name + " ends", nowLocal, ref next, ref best);
        }

        if (next is null)
        {
            // Distinguishes a finished day from a day with nothing to show.
            NextBellName = HasSchedule ? "No more bells today" : "Waiting for schedule…";
            NextBellCountdown = "—";
            return;
        }

        NextBellName = best;
        NextBellCountdown = "in " + FormatSpan(next.Value - nowLocal);
    }

    private static void Consider(DateTime time, string label, DateTime now, ref DateTime? next, ref string best)
    {
        // Only strictly future times count, so a bell at the current second is no longer "next".
        if (time <= now) return;
        // Ties keep the first candidate met in timeline order.
        if (next is not null && time >= next.Value) return;

        next = time;
        best = label;
    }

    private static BlockState StateFor(DateTime start, DateTime end, DateTime now)
    {
        if (now < start) return BlockState.Upcoming;
        if (now < end) return BlockState.Current;
        return BlockState.Completed;
    }

    private static bool TryParseLocal(string date, string time, out DateTime result) =>
        DateTime.TryParse($"{date} {time}", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);

    private static string FormatSpan(TimeSpan ts)
    {
        // Hours are shown only from one hour up, e.g. 1h 05m 09s versus 59m 59s; the hour figure
        // is the truncated total so spans over a day still read correctly.
        if (ts.TotalHours >= 1)
        {
            return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m {ts.Seconds:D2}s";
        }

        return $"{ts.Minutes:D2}m {ts.Seconds:D2}s";
    }

    // ---------------------------------------------------------------- commands

    /// <summary>Plays the first cached tone whose file exists on demand.</summary>
    [RelayCommand]
    private async Task ManualBellAsync()
    {
        try
        {
            // Takes the first tone in cache order whose file is still on disk; entries whose file
            // is gone are passed over.
            var tone = (await _cache.GetAllTonesAsync(default))
                .FirstOrDefault(t => File.Exists(t.FilePath));

            if (tone is null)
            {
                _logger.Information("Manual bell requested but no cached tone is available");
                return;
            }

            await _audio.PlayToneAsync(tone.FilePath, 1, 0d, Constants.DefaultBellVolume, default);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Manual bell playback failed");
        }
    }

    /// <summary>
    /// "Refresh" button: force a full sync (<see cref="ISyncService.ForceFullSyncAsync"/>), then
    /// reload the displayed day (which also refreshes the next-bell/countdown).
    /// </summary>
    [RelayCommand]
    private async Task SyncNow()
    {
        // Uses the loop's token so a stop cancels the refresh; with no running loop the refresh
        // cannot be cancelled.
        var ct = _cts?.Token ?? CancellationToken.None;
        _logger.Information("[refresh] User clicked Refresh");

        try
        {
            await _sync.ForceFullSyncAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best-effort — fall through so the cached data is at least shown.
            _logger.Warning(ex, "[refresh] Force full sync failed; reloading from cache anyway");
        }

        // Runs even after a failed sync so the cached schedule is still shown; a cancellation from
        // the sync skips this and propagates.
        await ReloadScheduleAsync(ct);
        _logger.Information("[refresh] Done — {Count} items reloaded", Timeline.Count);
    }

    private void OnScheduleUpdated(object sender, ScheduleUpdatedEventArgs e)
    {
        // Signal the loop to re-read today's schedule on its next tick.
        Interlocked.Exchange(ref _reloadRequested, 1);
    }

    private void OnPlaybackStateChanged(object sender, PlaybackStateChangedEventArgs e)
    {
        IsPlaying = e.State == PlaybackState.Playing;
    }
}
