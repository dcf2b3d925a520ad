using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using Serilog;

namespace SchoolBell.Windows.Services;

/// <summary>
/// Runs the commands that the bell service queues for this PC and acks each one.
/// </summary>
public sealed class CommandQueueService : PollingService, ICommandQueueService
{
    private readonly IApiService _api;
    private readonly ILocalCache _cache;
    private readonly IAudioPlayer _audio;
    private readonly ILoggerService _bellLog;
    private readonly ITimerProvider _timer;
    private readonly ILogger _logger;

    public CommandQueueService(IApiService api, ILocalCache cache, IAudioPlayer audio, ILoggerService bellLog, ITimerProvider timer, ILogger logger)
        : base(api, timer, logger, TimeSpan.FromSeconds(Constants.CommandPollIntervalSeconds))
    {
        _api = api;
        _cache = cache;
        _audio = audio;
        _bellLog = bellLog;
        _timer = timer;
        _logger = logger;
    }

    public event EventHandler<CommandFiredEventArgs>? CommandFired;

    protected override Task PollAsync(CancellationToken cancellationToken) => ProcessOnceAsync(cancellationToken);

    public async Task<int> ProcessOnceAsync(CancellationToken cancellationToken = default)
    {
        var commands = await _api.GetPendingCommandsAsync(cancellationToken);
        foreach (var command in commands)
        {
            var (status, error) = command.Type switch
            {
                "PLAY_TONE" => await PlayToneAsync(command, cancellationToken),
                "STOP" => await StopAsync(),
                _ => (CommandAckStatus.Skipped, null),
            };
            _logger.Information("[cmd] {Type} {Id} -> {Status} {Error}", command.Type, command.Id, status, error);

            try
            {
                await _api.AckCommandAsync(command.Id, status, error, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.Warning(ex, "[cmd] Ack of {Id} failed; the command comes back on the next poll", command.Id);
            }
            CommandFired?.Invoke(this, new CommandFiredEventArgs(command, status, error));
        }
        return commands.Count;
    }

    private async Task<(string Status, string? Error)> StopAsync()
    {
        await _audio.StopAsync();
        return (CommandAckStatus.Fired, null);
    }

    private async Task<(string Status, string? Error)> PlayToneAsync(Command command, CancellationToken cancellationToken)
    {
        var now = _timer.UtcNow;
        CachedTone? tone = null;
        (string Status, string? Error) outcome = (CommandAckStatus.Fired, null);
        try
        {
            var payload = command.Payload ?? throw new InvalidOperationException("PLAY_TONE has no payload.");
            tone = (await _cache.GetAllTonesAsync(cancellationToken)).FirstOrDefault(t => t.Url == payload.ToneUrl)
                ?? throw new InvalidOperationException($"Tone {payload.ToneUrl} is not cached.");

            // The poll does not wait for the playback to end, so that a later STOP can cut it; a
            // failure before the sound starts (no file, unreadable file) has already faulted the task.
            var playback = _audio.PlayToneAsync(tone.FilePath, payload.RepeatCount, payload.GapSeconds, payload.Volume);
            if (playback.IsFaulted) await playback;
            _ = playback.ContinueWith(t => _logger.Warning(t.Exception, "[cmd] Playback of {Id} failed", command.Id),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            outcome = (CommandAckStatus.Error, ex.Message);
        }

        await _bellLog.LogAsync(new LogEntry
        {
            Event = LogEvent.MANUAL,
            ScheduledTime = now,
            ActualTime = now,
            SourceRefId = command.Id,
            ToneId = tone?.Id,
            Status = Enum.Parse<LogStatus>(outcome.Status),
        }, cancellationToken);
        return outcome;
    }
}
