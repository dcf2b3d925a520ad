using SchoolBell.Windows.Helpers;
using Serilog;

namespace SchoolBell.Windows.Services;

/// <summary>
/// Tells the bell service that this PC is up; the time of the last answered heartbeat feeds the
/// shell's Online / Offline status.
/// </summary>
public sealed class HeartbeatService : PollingService, IHeartbeatService
{
    private readonly IApiService _api;
    private readonly ILocalCache _cache;
    private readonly ITimerProvider _timer;
    private readonly ILogger _logger;

    public HeartbeatService(IApiService api, ILocalCache cache, ITimerProvider timer, ILogger logger)
        : base(api, timer, logger, TimeSpan.FromSeconds(Constants.HeartbeatIntervalSeconds))
    {
        _api = api;
        _cache = cache;
        _timer = timer;
        _logger = logger;
    }

    protected override Task PollAsync(CancellationToken cancellationToken) => SendOnceAsync(cancellationToken);

    public async Task<bool> SendOnceAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _api.SendHeartbeatAsync(Constants.AppVersion, "ONLINE", cancellationToken);
            await _cache.SetSettingAsync(Constants.LastHeartbeatUtcKey, _timer.UtcNow.ToString("o"), cancellationToken);
            return true;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.Warning(ex, "[heartbeat] Heartbeat failed");
            return false;
        }
    }
}
