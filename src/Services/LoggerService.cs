using SchoolBell.Windows.Models;
using Serilog;

namespace SchoolBell.Windows.Services;

/// <summary>
/// Writes each bell log entry to the app log and queues it for upload.
/// </summary>
public class LoggerService : ILoggerService
{
    private readonly ILocalCache _cache;
    private readonly ILogger _logger;

    public LoggerService(ILocalCache cache, ILogger logger)
    {
        _cache = cache;
        _logger = logger;
    }

    public Task LogAsync(LogEntry entry, CancellationToken cancellationToken = default)
    {
        _logger.Information("[bell-log] {Event} {Status} ref={Ref} tone={Tone} scheduled={Scheduled:o} actual={Actual:o}",
            entry.Event, entry.Status, entry.SourceRefId, entry.ToneId, entry.ScheduledTime, entry.ActualTime);
        return _cache.EnqueueLogAsync(entry, cancellationToken);
    }
}
