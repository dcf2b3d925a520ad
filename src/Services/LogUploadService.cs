using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using Serilog;

namespace SchoolBell.Windows.Services;

/// <summary>
/// Sends the queued bell log entries up in batches, oldest first.
/// </summary>
public sealed class LogUploadService : PollingService, ILogUploadService
{
    private readonly IApiService _api;
    private readonly ILocalCache _cache;
    private readonly ILogger _logger;

    public LogUploadService(IApiService api, ILocalCache cache, ITimerProvider timer, ILogger logger)
        : base(api, timer, logger, TimeSpan.FromMinutes(Constants.LogUploadIntervalMinutes))
    {
        _api = api;
        _cache = cache;
        _logger = logger;
    }

    public event EventHandler<LogsUploadedEventArgs>? LogsUploaded;

    protected override Task PollAsync(CancellationToken cancellationToken) => FlushAsync(cancellationToken);

    public async Task<int> FlushAsync(CancellationToken cancellationToken = default)
    {
        var uploaded = 0;
        try
        {
            while (true)
            {
                var batch = await _cache.GetPendingLogsAsync(Constants.LogBatchSize, cancellationToken);
                if (batch.Count == 0) break;

                // Entries are marked sent only after the batch is accepted, so a failed upload
                // leaves the whole batch queued for the next flush.
                await _api.UploadLogsAsync(batch, cancellationToken);
                foreach (var entry in batch)
                {
                    await _cache.MarkLogSentAsync(entry.LogId, cancellationToken);
                }
                uploaded += batch.Count;
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.Warning(ex, "[logs] Upload failed after {Count} entries; the rest stay queued", uploaded);
        }

        if (uploaded > 0)
        {
            _logger.Information("[logs] Uploaded {Count} log entries", uploaded);
            LogsUploaded?.Invoke(this, new LogsUploadedEventArgs(uploaded));
        }
        return uploaded;
    }
}
