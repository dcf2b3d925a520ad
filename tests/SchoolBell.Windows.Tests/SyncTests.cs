/*
 * Runs SyncService and DashboardViewModel against a fake server that serves two schedule days at
 * version 3, returns 304 for a today query at that version, and serves one tone whose download
 * honours If-None-Match with ETag "v1". A fake clock fixes now at 10:00 school time, so the
 * requested date range, the timeline split and the countdown are fixed values. The first test
 * follows a full sync, an incremental 304, a repeat full sync with a conditional download and a
 * forced sync that drops the ETag. The second drives the dashboard's sync, manual bell and
 * rollover past midnight.
 */
using System.Net;
using System.Net.Http.Headers;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using SchoolBell.Windows.Services;
using SchoolBell.Windows.ViewModels;

namespace SchoolBell.Windows.Tests;

public class SyncTests
{
    // 10:00 in the school's zone (Asia/Kolkata, UTC+5:30).
    private static readonly DateTime Now = new(2026, 12, 14, 4, 30, 0, DateTimeKind.Utc);

    /// <summary>
    /// A random tone id per test instance keeps tone files under the shared app data folder from
    /// clashing between tests.
    /// </summary>
    private readonly string _toneId = "bell-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The events are out of time order so the dashboard's sorting is tested, and version 3 matches
    /// the only today query the server answers with 304.
    /// </summary>
    private static ScheduleDay Day(string date) => new()
    {
        Date = date,
        Timezone = "Asia/Kolkata",
        ScheduleVersion = 3,
        Events =
        [
            new ScheduleEvent { Id = "e-lunch", Name = "Lunch", Time = "12:00", Type = BellType.Start },
            new ScheduleEvent { Id = "e-assembly", Name = "Assembly", Time = "09:00", Type = BellType.Start },
            new ScheduleEvent { Id = "e-p2", Name = "Period 2", Time = "10:30", Type = BellType.Start },
        ],
    };

    /// <summary>
    /// Answers as the bell service: a week of days at version 3 and one tone with an ETag.
    /// </summary>
    private FakeBellServer CreateServer() => new((request, path) =>
    {
        // StartsWith is used because the range path carries from and to in its query.
        if (path.StartsWith("sync/schedule/range"))
            return FakeBellServer.Json(new ScheduleRangeResponse { Items = [Day("2026-12-14"), Day("2026-12-15")] });
        if (path == "sync/schedule/today?version=3")
            return FakeBellServer.Status(HttpStatusCode.NotModified);
        if (path == "sync/tones")
            return FakeBellServer.Json(new ToneManifest { Items = [new Tone { Id = _toneId, Name = "Bell", Url = "http://bell.test/tones/" + _toneId }] });
        if (path == $"sync/tones/{_toneId}/download")
        {
            // A request carrying tag "v1" gets 304 with no body; any other gets the bytes 1, 2, 3.
            // Both carry the ETag.
            var response = request.Headers.IfNoneMatch.Any(t => t.Tag == "\"v1\"")
                ? FakeBellServer.Status(HttpStatusCode.NotModified)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) };
            response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
            return response;
        }
        return FakeBellServer.Status(HttpStatusCode.NotFound);
    });

    [Fact]
    public async Task Full_sync_fills_the_cache_incremental_304_keeps_it_and_a_forced_sync_fetches_everything_again()
    {
        var server = CreateServer();
        var cache = TestSupport.CreateCache();
        var timer = new FakeTimer(Now);
        var sync = new SyncService(await TestSupport.CreateSignedInApiAsync(server), cache, new ConnectivityService(), new SettingsService(cache), timer, TestSupport.Logger);
        // A cached tone with a real file that the manifest does not list; the sync must delete its
        // file as well.
        var staleFile = TestSupport.WriteWav();
        await cache.SaveToneMetadataAsync(new Tone { Id = "retired-" + _toneId }, staleFile);
        var updates = new List<ScheduleUpdatedEventArgs>();
        sync.ScheduleUpdated += (_, e) => updates.Add(e);

        await sync.FullSyncAsync();

        // One ScheduleUpdated event listing both dates from the range.
        Assert.Equal(["2026-12-14", "2026-12-15"], Assert.Single(updates).Dates);
        Assert.Equal(3, (await cache.GetScheduleAsync("2026-12-15"))!.Events.Count);
        Assert.Equal(3, await cache.GetScheduleVersionAsync("2026-12-14"));
        // The range runs from today in the school's zone, 2026-12-14, to six days later,
        // 2026-12-20: seven days.
        Assert.Contains("from=2026-12-14&to=2026-12-20", server.Requests.First(r => r.Path.StartsWith("sync/schedule/range")).Path);
        var tone = Assert.Single(await cache.GetAllTonesAsync());
        // The tone row keeps the server's ETag and the file path Constants gives for its id.
        Assert.Equal(("\"v1\"", Constants.ToneFilePath(_toneId)), (tone.Etag, tone.FilePath));
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(tone.FilePath));
        Assert.False(File.Exists(staleFile));
        // The last full sync time is the fake clock's value in round-trip "o" format.
        Assert.Equal(Now.ToString("o"), await cache.GetSettingAsync(Constants.LastFullSyncUtcKey));

        // Neither the incremental 304 nor a full sync receiving the same version-3 days raises
        // ScheduleUpdated again.
        await sync.IncrementalSyncAsync();
        await sync.FullSyncAsync();
        Assert.Single(updates);
        Assert.Contains(server.Requests, r => r.Path == "sync/schedule/today?version=3");
        // The repeat full sync sent the stored ETag, so the server answered 304.
        Assert.Equal("\"v1\"", server.Requests.Last(r => r.Path.EndsWith("/download")).IfNoneMatch);

        // A forced sync raises the event again and downloads without If-None-Match.
        await sync.ForceFullSyncAsync();
        Assert.Equal(2, updates.Count);
        Assert.Null(server.Requests.Last(r => r.Path.EndsWith("/download")).IfNoneMatch);
    }

    [Fact]
    public async Task The_dashboard_refresh_syncs_and_shows_todays_bells_in_order_with_the_next_one()
    {
        var cache = TestSupport.CreateCache();
        // PauseMs of 5 makes each fake delay take real time, so the dashboard loop started later
        // does not spin.
        var timer = new FakeTimer(Now) { PauseMs = 5 };
        var sync = new SyncService(await TestSupport.CreateSignedInApiAsync(CreateServer()), cache, new ConnectivityService(), new SettingsService(cache), timer, TestSupport.Logger);
        var output = new RecordingOutputFactory();
        var dashboard = new DashboardViewModel(cache, new AudioPlayer(TestSupport.Logger, timer, output), sync, timer, TestSupport.Logger);

        await dashboard.SyncNowCommand.ExecuteAsync(null);

        Assert.True(dashboard.HasSchedule);
        // Bells sort by time, 09:00, 10:30 and 12:00; at 10:00 only Assembly is done.
        Assert.Equal(["Assembly", "Period 2", "Lunch"], dashboard.Timeline.Select(t => t.Name));
        Assert.Equal(["Done", "Upcoming", "Upcoming"], dashboard.Timeline.Select(t => t.StateLabel));
        Assert.Equal("Period 2 starts", dashboard.NextBellName);
        // Next bell 10:30 minus now 10:00 gives 30 minutes 0 seconds.
        Assert.Equal("in 30m 00s", dashboard.NextBellCountdown);

        // The manual bell plays the first cached tone whose file is there.
        await cache.SaveToneMetadataAsync(new Tone { Id = "0-manual" }, TestSupport.WriteWav());
        await dashboard.ManualBellCommand.ExecuteAsync(null);
        Assert.Equal(1, output.Plays);

        // Left running past midnight, the dashboard moves on to the new day's bells by itself.
        timer.UtcNow = new DateTime(2026, 12, 14, 18, 29, 58, DateTimeKind.Utc);
        dashboard.Start();
        // Polls up to 200 times at 10 ms for the loop to reach the new day.
        for (var i = 0; i < 200 && dashboard.NextBellName != "Assembly starts"; i++) await Task.Delay(10);
        // The loop is stopped before asserting so it no longer changes the properties being read.
        await dashboard.StopAsync();
        Assert.Equal("Assembly starts", dashboard.NextBellName);
        Assert.StartsWith("Tuesday", dashboard.CurrentDateText);
    }
}
