using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SchoolBell.Windows.Data;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;

namespace SchoolBell.Windows.Services;

/// <summary>
/// <see cref="ILocalCache"/> over the SQLite context; each call uses a short-lived context, so the
/// singleton can be called from the UI and the background services at once.
/// </summary>
public class LocalCache : ILocalCache
{
    private readonly IDbContextFactory<AppDbContext> _factory;

    public LocalCache(IDbContextFactory<AppDbContext> factory)
    {
        _factory = factory;
    }

    public async Task SaveScheduleAsync(ScheduleDay schedule, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var row = await db.CachedSchedules.FindAsync([schedule.Date], cancellationToken);
        if (row is null)
        {
            row = new CachedSchedule { Id = schedule.Date, Date = schedule.Date };
            db.CachedSchedules.Add(row);
        }
        row.Json = JsonHelper.Serialize(schedule);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<ScheduleDay?> GetScheduleAsync(string date, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var row = await db.CachedSchedules.FindAsync([date], cancellationToken);
        return row is null ? null : JsonHelper.Deserialize<ScheduleDay>(row.Json);
    }

    public async Task<List<ScheduleDay>> GetScheduleRangeAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        var fromKey = DateKey(from);
        var toKey = DateKey(to);
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // "yyyy-MM-dd" keys sort as text in date order.
        var rows = await db.CachedSchedules
            .Where(x => string.Compare(x.Date, fromKey) >= 0 && string.Compare(x.Date, toKey) <= 0)
            .OrderBy(x => x.Date)
            .ToListAsync(cancellationToken);
        return rows.Select(r => JsonHelper.Deserialize<ScheduleDay>(r.Json)!).ToList();
    }

    public async Task<int> GetScheduleVersionAsync(string date, CancellationToken cancellationToken = default)
    {
        var raw = await GetSettingAsync(Constants.ScheduleVersionKey(date), cancellationToken);
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) ? version : 0;
    }

    public Task SetScheduleVersionAsync(string date, int version, CancellationToken cancellationToken = default) =>
        SetSettingAsync(Constants.ScheduleVersionKey(date), version.ToString(CultureInfo.InvariantCulture), cancellationToken);

    public async Task CleanupOldSchedulesAsync(int keepDays, CancellationToken cancellationToken = default)
    {
        var cutoff = DateKey(DateTime.UtcNow.Date.AddDays(-keepDays));
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var oldDates = await db.CachedSchedules
            .Where(x => string.Compare(x.Date, cutoff) < 0)
            .Select(x => x.Date)
            .ToListAsync(cancellationToken);
        var versionKeys = oldDates.Select(Constants.ScheduleVersionKey).ToList();

        await db.AppSettings.Where(x => versionKeys.Contains(x.Key)).ExecuteDeleteAsync(cancellationToken);
        await db.CachedSchedules.Where(x => oldDates.Contains(x.Date)).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task SaveToneMetadataAsync(Tone tone, string filePath, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var row = await db.CachedTones.FindAsync([tone.Id], cancellationToken);
        if (row is null)
        {
            row = new CachedTone { Id = tone.Id };
            db.CachedTones.Add(row);
        }
        row.Name = tone.Name;
        row.Url = tone.Url;
        row.Etag = tone.Etag;
        row.FilePath = filePath;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<CachedTone?> GetToneAsync(string toneId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        return await db.CachedTones.FindAsync([toneId], cancellationToken);
    }

    public async Task<List<CachedTone>> GetAllTonesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Ordered by id, so "the first cached tone" of the manual and test bells stays the same one.
        return await db.CachedTones.AsNoTracking().OrderBy(x => x.Id).ToListAsync(cancellationToken);
    }

    public async Task DeleteToneAsync(string toneId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        await db.CachedTones.Where(x => x.Id == toneId).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        return (await db.AppSettings.FindAsync([key], cancellationToken))?.Value;
    }

    public async Task SetSettingAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var row = await db.AppSettings.FindAsync([key], cancellationToken);
        if (row is null)
        {
            db.AppSettings.Add(new AppSetting { Key = key, Value = value });
        }
        else
        {
            row.Value = value;
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<int> GetPendingLogCountAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        return await db.PendingLogs.CountAsync(cancellationToken);
    }

    public async Task EnqueueLogAsync(LogEntry log, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        db.PendingLogs.Add(new PendingLog { LogId = log.LogId, CreatedAt = DateTime.UtcNow, Json = JsonHelper.Serialize(log) });
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<LogEntry>> GetPendingLogsAsync(int limit, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var rows = await db.PendingLogs.AsNoTracking()
            .OrderBy(x => x.CreatedAt)
            .Take(limit)
            .ToListAsync(cancellationToken);
        return rows.Select(r => JsonHelper.Deserialize<LogEntry>(r.Json)!).ToList();
    }

    public async Task MarkLogSentAsync(string logId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        await db.PendingLogs.Where(x => x.LogId == logId).ExecuteDeleteAsync(cancellationToken);
    }

    private static string DateKey(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
