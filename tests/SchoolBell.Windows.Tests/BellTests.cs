/*
 * Runs BellScheduler, AudioPlayer and SyncService together over a real local cache, a fake timer
 * fixed at 10:00 school time and a recording audio output. This lets a test see which bells rang,
 * which were reported and what went into the log queue. CreateAsync wires up one rig per test, and
 * a test drives the scheduler by calling StartupAsync and then RunTickAsync by hand, not by a
 * running timer. The player test checks repeats and gaps, cancellation by a newer tone, and a
 * missing file.
 */
using System.Net;
using SchoolBell.Windows.Models;
using SchoolBell.Windows.Services;
using PlaybackState = SchoolBell.Windows.Models.PlaybackState;

namespace SchoolBell.Windows.Tests;

public class BellTests
{
    // 10:00 in the school's zone (Asia/Kolkata, UTC+5:30).
    private static readonly DateTime Now = new(2026, 12, 14, 4, 30, 0, DateTimeKind.Utc);

    /// <summary>
    /// By default a bell uses the cached bell-tone and rings once, so a test changes only the tone
    /// or type it cares about.
    /// </summary>
    private static ScheduleEvent Bell(string id, string time, string toneId = "bell-tone", BellType type = BellType.Start) =>
        new() { Id = id, Name = id, Time = time, Type = type, Bell = new BellEvent { ToneId = toneId, Repeat = 1 } };

    /// <summary>
    /// Every day has version 1 and the Asia/Kolkata zone, and its date is the one that Now falls on
    /// in that zone.
    /// </summary>
    private static ScheduleDay Day(params ScheduleEvent[] events) =>
        new() { Date = "2026-12-14", Timezone = "Asia/Kolkata", ScheduleVersion = 1, Events = events.ToList() };

    private sealed record Rig(BellScheduler Scheduler, LocalCache Cache, SyncService Sync, AudioPlayer Player, RecordingOutputFactory Output, List<BellFiredEventArgs> Fired);

    private static async Task<Rig> CreateAsync(ScheduleDay day, Func<string, HttpResponseMessage>? server = null)
    {
        var cache = TestSupport.CreateCache();
        await cache.SaveScheduleAsync(day);
        await cache.SaveToneMetadataAsync(new Tone { Id = "bell-tone" }, TestSupport.WriteWav());
        var timer = new FakeTimer(Now);
        var output = new RecordingOutputFactory();
        var player = new AudioPlayer(TestSupport.Logger, timer, output);
        var settings = new SettingsService(cache);
        // Any path the test's function does not answer gets a 404, and with no function every
        // request gets one.
        var api = await TestSupport.CreateSignedInApiAsync(new FakeBellServer((_, path) => server?.Invoke(path) ?? FakeBellServer.Status(HttpStatusCode.NotFound)));
        // The real SyncService lets a test pull an updated day into the same cache that the
        // scheduler reads.
        var sync = new SyncService(api, cache, new ConnectivityService(), settings, timer, TestSupport.Logger);
        var scheduler = new BellScheduler(cache, player, sync, settings, new LoggerService(cache, TestSupport.Logger), timer, TestSupport.Logger);
        var fired = new List<BellFiredEventArgs>();
        scheduler.BellFired += (_, e) => fired.Add(e);
        return new Rig(scheduler, cache, sync, player, output, fired);
    }

    [Fact]
    public async Task A_bell_due_now_rings_its_tone_once_and_is_logged_FIRED()
    {
        var rig = await CreateAsync(Day(Bell("p2", "10:00"), Bell("lunch", "12:00")));
        // Settings are saved before StartupAsync, and the volume 40 and device 2 checked below
        // show that startup applies them to the player.
        await new SettingsService(rig.Cache).SaveUserSettingsAsync(new UserSettings { MasterVolume = 40, OutputDeviceId = "2" });

        await rig.Scheduler.StartupAsync();
        // Two ticks at the same instant must still ring only once, and lunch at 12:00 is not yet
        // due.
        await rig.Scheduler.RunTickAsync();
        await rig.Scheduler.RunTickAsync();

        Assert.Equal(1, rig.Output.Plays);
        Assert.Equal((40, 2), (rig.Player.MasterVolume, rig.Player.OutputDeviceNumber));
        var fired = Assert.Single(rig.Fired);
        // ScheduledTimeUtc equals Now because 10:00 at UTC+5:30 is 04:30 UTC.
        Assert.Equal(("p2", BellStatus.FIRED, Now), (fired.BlockId, fired.Status, fired.ScheduledTimeUtc));
        var log = Assert.Single(await rig.Cache.GetPendingLogsAsync(10));
        // A Start bell is logged as BLOCK_START, with its block id as the source reference and its
        // tone id.
        Assert.Equal((LogEvent.BLOCK_START, LogStatus.FIRED, "p2", "bell-tone", Now), (log.Event, log.Status, log.SourceRefId, log.ToneId, log.ScheduledTime));
    }

    [Fact]
    public async Task Missed_and_failed_bells_are_recorded_and_an_updated_day_is_reloaded()
    {
        // The updated day drops assembly and p1 and adds late at 09:40. drill has the same id and
        // time in both days and must be reported only once.
        var updated = Day(Bell("late", "09:40", type: BellType.End), Bell("drill", "10:00", "no-such-tone", BellType.Event));
        var rig = await CreateAsync(
            Day(Bell("assembly", "09:50"), Bell("p1", "09:58", type: BellType.ExamWarning), Bell("drill", "10:00", "no-such-tone", BellType.Event)),
            path => path.StartsWith("sync/schedule/today") ? FakeBellServer.Json(updated) : FakeBellServer.Status(HttpStatusCode.NotFound));

        // 09:50 is past the missed window and left alone; 09:58 was missed while the app was closed.
        await rig.Scheduler.StartupAsync();
        await rig.Scheduler.RunTickAsync();
        // A bell added by a sync that is already 20 minutes late is recorded as missed, not rung.
        await rig.Sync.IncrementalSyncAsync();
        await rig.Scheduler.RunTickAsync();

        // Nothing plays: p1 and late are missed, and drill names a tone with no cached file, so it
        // ends in ERROR.
        Assert.Equal(0, rig.Output.Plays);
        Assert.Equal([("p1", BellStatus.MISSED), ("drill", BellStatus.ERROR), ("late", BellStatus.MISSED)], rig.Fired.Select(f => (f.BlockId, f.Status)));
        Assert.Contains("no-such-tone", rig.Fired[1].Error);
        // Each bell type maps to its own log event here: ExamWarning to EXAM_WARNING, Event to
        // MANUAL and End to BLOCK_END.
        Assert.Equal([LogEvent.EXAM_WARNING, LogEvent.MANUAL, LogEvent.BLOCK_END], (await rig.Cache.GetPendingLogsAsync(10)).Select(l => l.Event));
    }

    [Fact]
    public async Task The_player_repeats_with_gaps_stops_on_request_and_reports_a_missing_file()
    {
        var timer = new FakeTimer(Now);
        var output = new RecordingOutputFactory();
        var player = new AudioPlayer(TestSupport.Logger, timer, output);
        var states = new List<PlaybackState>();
        player.StateChanged += (_, e) => states.Add(e.State);

        await player.PlayToneAsync(TestSupport.WriteWav(), 3, 1.5, 80);
        Assert.Equal(3, output.Plays);
        // Three plays with a 1.5 s gap give two 1500 ms delays on the fake timer, with none after
        // the last play.
        Assert.Equal([1500, 1500], timer.Delays);
        Assert.Equal([PlaybackState.Playing, PlaybackState.Idle], states);

        var holding = new RecordingOutputFactory { HoldUntilCancelled = true };
        var held = new AudioPlayer(TestSupport.Logger, timer, holding);
        // The held output never finishes by itself, so this call stays pending until the next
        // PlayToneAsync cancels it.
        var earlier = held.PlayToneAsync(TestSupport.WriteWav(), 1, 0, 80);
        // A newer tone takes over; the cancelled one must not report Idle over it.
        var playback = held.PlayToneAsync(TestSupport.WriteWav(), 1, 0, 80);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => earlier);
        Assert.True(held.IsPlaying);
        await held.StopAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => playback);
        // There are two stops, one for the tone cut off by the newer one and one from StopAsync.
        Assert.Equal(2, holding.Stops);
        Assert.False(held.IsPlaying);

        states.Clear();
        // A missing file throws FileNotFoundException, and the only state reported is Error, with
        // no Playing before it.
        await Assert.ThrowsAsync<FileNotFoundException>(() => player.PlayToneAsync(TestSupport.TempPath("gone.wav"), 1, 0, 80));
        Assert.Equal([PlaybackState.Error], states);
    }
}
