/*
 * Drives the background services that talk to the bell service (command queue, heartbeat and log
 * upload) against a fake server and a fake timer with a real local cache. Each test then checks
 * the requests these services made and what they left in the cache. The command test checks that
 * each pending command is acknowledged in order with a status. The heartbeat tests check that
 * nothing is sent before a session exists and that only a successful send is stored. The log test
 * checks batching and that a rejected batch stays queued.
 */
using System.Net;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using SchoolBell.Windows.Services;

namespace SchoolBell.Windows.Tests;

public class BackgroundServiceTests
{
    /// <summary>
    /// This instant is 04:30 UTC. Every fake timer here starts at it, and the heartbeat test
    /// expects it back as the stored time.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 4, 30, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Pending_commands_are_run_and_acked_FIRED_SKIPPED_or_ERROR_and_STOP_cuts_a_playing_tone()
    {
        var cache = TestSupport.CreateCache();
        // Only t1 is cached, under the URL that c1 names, so c1 can play while c3, which names a
        // URL for an uncached tone, has to end in ERROR.
        await cache.SaveToneMetadataAsync(new Tone { Id = "t1", Url = "http://bell.test/tones/t1" }, TestSupport.WriteWav());
        var server = new FakeBellServer((_, path) => path == "sync/commands/pending"
            ? FakeBellServer.Json(new PendingCommandsResponse
            {
                Commands =
                [
                    new Command { Id = "c1", Type = "PLAY_TONE", Payload = new CommandPayload { ToneUrl = "http://bell.test/tones/t1", Volume = 70 } },
                    new Command { Id = "c2", Type = "REBOOT" },
                    new Command { Id = "c3", Type = "PLAY_TONE", Payload = new CommandPayload { ToneUrl = "http://bell.test/tones/none" } },
                    new Command { Id = "c4", Type = "STOP" },
                ],
            })
            : FakeBellServer.Status(HttpStatusCode.NoContent));
        var timer = new FakeTimer(Now);
        // The tone plays until stopped: the poll must not wait for it.
        var output = new RecordingOutputFactory { HoldUntilCancelled = true };
        var commands = new CommandQueueService(await TestSupport.CreateSignedInApiAsync(server), cache,
            new AudioPlayer(TestSupport.Logger, timer, output), new LoggerService(cache, TestSupport.Logger), timer, TestSupport.Logger);
        var fired = new List<CommandFiredEventArgs>();
        commands.CommandFired += (_, e) => fired.Add(e);

        // The result is 4 because all four commands are processed, including REBOOT, which is
        // acknowledged but not run.
        Assert.Equal(4, await commands.ProcessOnceAsync());

        // The cut playback stops its output on its own thread once it sees the cancellation.
        for (var i = 0; i < 200 && output.Stops == 0; i++) await Task.Delay(10);
        // One play comes from c1 and one stop from c4's STOP, because the held output only ends
        // when it is cancelled.
        Assert.Equal((1, 1), (output.Plays, output.Stops));
        var acks = server.Requests.Where(r => r.Path.EndsWith("/ack")).ToList();
        // Acks are posted in queue order, one per command, with the exact JSON bodies checked
        // below.
        Assert.Equal(["sync/commands/c1/ack", "sync/commands/c2/ack", "sync/commands/c3/ack", "sync/commands/c4/ack"], acks.Select(a => a.Path));
        Assert.Equal("{\"status\":\"FIRED\"}", acks[0].Body);
        Assert.Equal("{\"status\":\"SKIPPED\"}", acks[1].Body);
        Assert.Contains("\"status\":\"ERROR\",\"error\":\"Tone http://bell.test/tones/none is not cached.\"", acks[2].Body);
        Assert.Equal(["FIRED", "SKIPPED", "ERROR", "FIRED"], fired.Select(f => f.Status));
        // Only the two PLAY_TONE commands leave a MANUAL log entry, FIRED for c1 and ERROR for c3.
        // SKIPPED and STOP write none.
        Assert.Equal([(LogEvent.MANUAL, LogStatus.FIRED), (LogEvent.MANUAL, LogStatus.ERROR)],
            (await cache.GetPendingLogsAsync(10)).Select(l => (l.Event, l.Status)));
    }

    [Fact]
    public async Task A_background_service_makes_no_request_until_a_session_is_open()
    {
        var server = new FakeBellServer((_, _) => FakeBellServer.Status(HttpStatusCode.NoContent));
        var (api, _, tokens) = TestSupport.CreateApi(server);
        var heartbeat = new HeartbeatService(api, TestSupport.CreateCache(), new FakeTimer(Now) { PauseMs = 1 }, TestSupport.Logger);

        await heartbeat.StartAsync(CancellationToken.None);
        // The loop is already running, and 200 ms with no request shows that it waits while signed
        // out rather than calling the server.
        await Task.Delay(200);
        Assert.Empty(server.Requests);

        // Saving a session that is valid for an hour and restoring it opens the session, and the
        // loop's first request must then be the heartbeat.
        await tokens.SaveAsync(new StoredSession { DeviceToken = "t1", ExpiresAtUtc = DateTime.UtcNow.AddHours(1) });
        Assert.True(await api.RestoreSessionAsync());
        // This polls for up to 2 seconds (200 checks at 10 ms each) for the first request instead
        // of sleeping a fixed time.
        for (var i = 0; i < 200 && server.Requests.Count == 0; i++) await Task.Delay(10);
        await heartbeat.StopAsync(CancellationToken.None);
        Assert.Equal("sync/heartbeat", server.Requests[0].Path);
    }

    [Fact]
    public async Task A_heartbeat_posts_the_version_and_stores_its_time_and_a_failed_one_stores_nothing()
    {
        var status = HttpStatusCode.NoContent;
        var server = new FakeBellServer((_, _) => FakeBellServer.Status(status));
        var cache = TestSupport.CreateCache();
        var heartbeat = new HeartbeatService(await TestSupport.CreateSignedInApiAsync(server), cache, new FakeTimer(Now), TestSupport.Logger);

        status = HttpStatusCode.BadRequest;
        Assert.False(await heartbeat.SendOnceAsync());
        Assert.Null(await cache.GetSettingAsync(Constants.LastHeartbeatUtcKey));

        status = HttpStatusCode.NoContent;
        Assert.True(await heartbeat.SendOnceAsync());
        Assert.Equal(("sync/heartbeat", "{\"version\":\"1.0.0\",\"status\":\"ONLINE\"}"), (server.Requests[^1].Path, server.Requests[^1].Body));
        // The stored time is the fake timer's Now in round-trip "o" format, not the wall clock.
        Assert.Equal(Now.ToString("o"), await cache.GetSettingAsync(Constants.LastHeartbeatUtcKey));
    }

    [Fact]
    public async Task Queued_logs_go_up_in_batches_until_the_queue_is_empty_and_a_rejected_batch_stays()
    {
        var accept = false;
        var server = new FakeBellServer((_, _) => accept
            ? FakeBellServer.Json(new LogBatchResponse { Accepted = 1 })
            : FakeBellServer.Status(HttpStatusCode.BadRequest));
        var cache = TestSupport.CreateCache();
        // LogBatchSize + 10 entries need more than one batch: one full batch and then one of 10.
        for (var i = 0; i < Constants.LogBatchSize + 10; i++)
            await cache.EnqueueLogAsync(new LogEntry { Event = LogEvent.MANUAL, Status = LogStatus.FIRED });
        var uploads = new LogUploadService(await TestSupport.CreateSignedInApiAsync(server), cache, new FakeTimer(Now), TestSupport.Logger);
        var reported = 0;
        uploads.LogsUploaded += (_, e) => reported += e.Count;

        // A 400 uploads nothing, so all the entries must still be queued afterwards.
        Assert.Equal(0, await uploads.FlushAsync());
        Assert.Equal(Constants.LogBatchSize + 10, await cache.GetPendingLogCountAsync());

        accept = true;
        Assert.Equal(Constants.LogBatchSize + 10, await uploads.FlushAsync());
        Assert.Equal(0, await cache.GetPendingLogCountAsync());
        // The flushed count and the LogsUploaded total follow the entries actually sent, not the
        // Accepted = 1 in the fake reply.
        Assert.Equal(Constants.LogBatchSize + 10, reported);
        // There are three requests in all: the one rejected post on the first flush, then the two
        // accepted batches. No further post is made once the queue is empty.
        Assert.Equal(3, server.Requests.Count);
    }
}
