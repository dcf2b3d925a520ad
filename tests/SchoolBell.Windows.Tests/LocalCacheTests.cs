/*
 * Exercises LocalCache against a fresh SQLite file per test, created through
 * TestSupport.CreateCache, so no rows cross tests. It covers schedule days keyed by date string,
 * with overwrite on save, null for a missing day and inclusive range reads. It checks that cleanup
 * drops old days together with their per-date version settings, and that the log queue is read in
 * order and shrinks when entries are marked sent.
 */
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;

namespace SchoolBell.Windows.Tests;

public class LocalCacheTests
{
    /// <summary>
    /// Only Date and DayLabel vary, so the label is what tells a replacing save apart from the
    /// first one.
    /// </summary>
    private static ScheduleDay Day(string date, string label = "") => new() { Date = date, DayLabel = label, Timezone = "Asia/Kolkata" };

    [Fact]
    public async Task A_saved_day_replaces_the_earlier_one_and_a_range_comes_back_in_date_order_within_its_bounds()
    {
        var cache = TestSupport.CreateCache();
        // The dates are saved out of order and 2026-12-17 is skipped, so the range result proves
        // sorting rather than insertion order and the gap gives a date that was never saved.
        foreach (var date in new[] { "2026-12-16", "2026-12-13", "2026-12-14", "2026-12-15", "2026-12-18" })
            await cache.SaveScheduleAsync(Day(date));
        await cache.SaveScheduleAsync(Day("2026-12-14", "changed"));

        Assert.Equal("changed", (await cache.GetScheduleAsync("2026-12-14"))!.DayLabel);
        Assert.Null(await cache.GetScheduleAsync("2026-12-17"));
        // Both bounds are inclusive: 14, 15 and 16 come back, while 13 and 18 lie outside.
        var range = await cache.GetScheduleRangeAsync(new DateTime(2026, 12, 14), new DateTime(2026, 12, 16));
        Assert.Equal(["2026-12-14", "2026-12-15", "2026-12-16"], range.Select(d => d.Date));
    }

    [Fact]
    public async Task Cleanup_removes_old_days_with_their_versions_and_keeps_recent_ones()
    {
        var cache = TestSupport.CreateCache();
        // Dates follow the real clock because cleanup measures age from today; the assertions need
        // ScheduleKeepDays to fall between 3 and 40 days.
        var old = DateTime.UtcNow.Date.AddDays(-40).ToString("yyyy-MM-dd");
        var recent = DateTime.UtcNow.Date.AddDays(-3).ToString("yyyy-MM-dd");
        foreach (var date in new[] { old, recent })
        {
            await cache.SaveScheduleAsync(Day(date));
            await cache.SetScheduleVersionAsync(date, 7);
        }

        await cache.CleanupOldSchedulesAsync(Constants.ScheduleKeepDays);

        Assert.Null(await cache.GetScheduleAsync(old));
        // The version lives under its own setting key per date, so reading that key proves cleanup
        // removed it along with the day.
        Assert.Null(await cache.GetSettingAsync(Constants.ScheduleVersionKey(old)));
        Assert.NotNull(await cache.GetScheduleAsync(recent));
        Assert.Equal(7, await cache.GetScheduleVersionAsync(recent));
    }

    [Fact]
    public async Task The_log_queue_gives_the_oldest_first_and_a_sent_entry_leaves_it()
    {
        var cache = TestSupport.CreateCache();
        // The entry objects are kept so that entries[0].LogId can name the first entry when it is
        // marked sent.
        var entries = Enumerable.Range(1, 3).Select(i => new LogEntry { SourceRefId = $"e{i}", Status = LogStatus.FIRED }).ToList();
        foreach (var entry in entries) await cache.EnqueueLogAsync(entry);

        // A limit of 2 returns the two oldest in enqueue order, and reading leaves them queued.
        Assert.Equal(["e1", "e2"], (await cache.GetPendingLogsAsync(2)).Select(e => e.SourceRefId));
        await cache.MarkLogSentAsync(entries[0].LogId);

        Assert.Equal(2, await cache.GetPendingLogCountAsync());
        Assert.Equal(["e2", "e3"], (await cache.GetPendingLogsAsync(10)).Select(e => e.SourceRefId));
    }
}
