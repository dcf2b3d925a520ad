/*
 * Plays a tone file through NAudio a given number of times, with a gap between repeats, scaled by
 * the per-tone and master volumes. PlayToneAsync swaps in a new linked CancellationTokenSource
 * under a one-slot semaphore and cancels any earlier playback. StopAsync cancels the current
 * source under the same semaphore. Each repetition opens a fresh reader and output in
 * PlayOnceAsync and disposes both when it ends or is cancelled. State changes go out through
 * StateChanged: Error on failures, Idle on completion or cancellation.
 */
using NAudio.Wave;
using Serilog;
using SchoolBell.Windows.Models;
using PlaybackState = SchoolBell.Windows.Models.PlaybackState;

namespace SchoolBell.Windows.Services;

public sealed class AudioPlayer : IAudioPlayer, IDisposable
{
    // Master output volume (0-100) applied on top of per-tone volume.
    // Per-tone volume is also 0-100, so both levels share the same semantics.
    public int MasterVolume { get; set; } = 100;

    // Output device number selected in Settings; -1 = Windows default.
    public int OutputDeviceNumber { get; set; } = -1;

    private readonly ILogger _logger;
    private readonly ITimerProvider _timer;
    private readonly IAudioOutputFactory _outputFactory;

    private CancellationTokenSource? _currentCts;
    /// <summary>
    /// SetState writes this field on each state change, and IsPlaying reads it.
    /// </summary>
    private PlaybackState _state;
    private bool _disposed;
    /// <summary>
    /// The semaphore guards only the replacement and cancellation of _currentCts, never the
    /// playback itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AudioPlayer(ILogger logger, ITimerProvider timer, IAudioOutputFactory? outputFactory = null)
    {
        _logger = logger;
        _timer = timer;
        // Without a factory, playback uses NAudioOutputFactory.
        _outputFactory = outputFactory ?? new NAudioOutputFactory();
    }

    public bool IsPlaying => _state == PlaybackState.Playing;

    public event EventHandler<PlaybackStateChangedEventArgs>? StateChanged;

    public async Task PlayToneAsync(string filePath, int repeatCount, double gapSeconds, int volume, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // Serialize with StopAsync and other PlayToneAsync callers so we never
        // swap or dispose _currentCts from two threads at once. The CTS is only
        // replaced while holding the gate; the wait work happens outside it so a
        // Stop() call cannot be blocked by an in-flight playback.
        await _gate.WaitAsync(cancellationToken);
        CancellationToken ct;
        CancellationTokenSource playbackCts;
        try
        {
            // Cancelling the previous source makes an earlier PlayToneAsync call leave its wait
            // and unwind with OperationCanceledException.
            _currentCts?.Cancel();
            _currentCts?.Dispose();
            _currentCts = playbackCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            ct = _currentCts.Token;
        }
        finally
        {
            _gate.Release();
        }

        // The file check comes after the swap, so a missing file still stops any tone already
        // playing before the FileNotFoundException is thrown.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            _logger.Error("Tone file not found: {Path}", filePath);
            SetState(PlaybackState.Error, filePath, "File not found");
            throw new FileNotFoundException("Tone file not found.", filePath);
        }

        // A repeat count of 0 or below plays once. A volume of 150 becomes 100, and -5 becomes 0.
        var effectiveRepeat = Math.Max(1, repeatCount);
        var clampedVolume = Math.Clamp(volume, 0, 100);
        long durationMs;
        try
        {
            // The reader opened here only measures the duration for the log line and is closed
            // before playback. A file NAudio cannot read fails at this point and sets the Error
            // state.
            using var probe = new AudioFileReader(filePath);
            durationMs = (long)probe.TotalTime.TotalMilliseconds;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to read tone file {Path}", filePath);
            SetState(PlaybackState.Error, filePath, ex.Message);
            throw;
        }

        _logger.Information(
            "Playing tone {File} (duration {Duration}ms, repeat {Repeat}, volume {Volume})",
            Path.GetFileName(filePath), durationMs, effectiveRepeat, clampedVolume);

        SetState(PlaybackState.Playing, filePath);

        try
        {
            // With 3 repeats the sequence is play, gap, play, gap, play. No gap follows the last
            // play.
            for (var i = 0; i < effectiveRepeat; i++)
            {
                // This check means a cancel that arrives between repetitions stops the loop before
                // the next play starts.
                ct.ThrowIfCancellationRequested();
                await PlayOnceAsync(filePath, clampedVolume, ct);
                if (i < effectiveRepeat - 1)
                    await DelayBetweenRepeatsAsync(gapSeconds, ct);
            }

            _logger.Information("Finished tone {File}", Path.GetFileName(filePath));
            SetState(PlaybackState.Idle, filePath);
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Playback cancelled for {File}", Path.GetFileName(filePath));
            // A newer call that took over has already raised its own state.
            if (ReferenceEquals(playbackCts, _currentCts))
                SetState(PlaybackState.Idle, filePath);
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Playback error for {File}", Path.GetFileName(filePath));
            SetState(PlaybackState.Error, filePath, ex.Message);
            throw;
        }
    }

    public async Task StopAsync()
    {
        // Serialized against PlayToneAsync: we only mutate _currentCts while
        // holding the gate, but do NOT wait for the still-running playback task
        // to exit — OperationCanceledException propagates on its own cancellation
        // path, and its own catch updates the observable state. This keeps Stop()
        // responsive to a command even while a tone is playing.
        await _gate.WaitAsync();
        try { _currentCts?.Cancel(); } finally { _gate.Release(); }
        // Idle is raised right away with no file path, even while the cancelled playback is still
        // unwinding.
        SetState(PlaybackState.Idle, null);
    }

    private async Task PlayOnceAsync(string filePath, int volume, CancellationToken ct)
    {
        LogAudioContext("create", filePath);
        AudioFileReader reader;
        try
        {
            reader = new AudioFileReader(filePath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[audio] reader create FAILED at {Apartment} tid={Tid} for {File}",
                Apartment(), Environment.CurrentManagedThreadId, Path.GetFileName(filePath));
            throw;
        }

        // The output stays null until the factory returns, so the finally block disposes only an
        // output that was actually created.
        IAudioOutput? output = null;
        try
        {
            output = _outputFactory.Create(OutputDeviceNumber);
            output.Init(reader);
            output.SetVolume(EffectiveVolume(volume));

            LogAudioContext("play", filePath);
            output.Play();

            try
            {
                await output.WaitForCompletionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // The output is stopped before it is disposed. Errors from Stop are ignored so
                // that the cancellation still propagates.
                try { output.Stop(); } catch { }
                throw;
            }
        }
        finally
        {
            LogAudioContext("dispose-output", filePath);
            // The output is disposed first because it was initialised with the reader. A failing
            // output dispose is only logged at debug level, so the reader is still disposed.
            if (output is not null)
            {
                try { output.Dispose(); } catch (Exception ex) { _logger.Debug(ex, "Audio output dispose failed"); }
            }
            LogAudioContext("dispose-reader", filePath);
            reader.Dispose();
        }
    }

    private static string Apartment() => Thread.CurrentThread.GetApartmentState().ToString();

    private void LogAudioContext(string step, string filePath)
    {
        _logger.Information(
            "[audio] {Step} at {Apartment} tid={Tid} file={File}",
            step, Apartment(), Environment.CurrentManagedThreadId, Path.GetFileName(filePath));
    }

    private Task DelayBetweenRepeatsAsync(double gapSeconds, CancellationToken ct)
    {
        if (gapSeconds <= 0) return Task.CompletedTask;
        // A gap of 1.5 seconds becomes a 1500 ms delay; a gap of zero or below adds no delay.
        return _timer.DelayAsync((int)Math.Round(gapSeconds * 1000), ct);
    }

    // Both levels are 0-100 ints.
    private float EffectiveVolume(int volume)
    {
        // The per-tone and master levels multiply: tone 80 with master 50 gives 0.8 × 0.5 = 0.4 on
        // the output.
        var tone = Math.Clamp(volume, 0, 100) / 100f;
        var master = Math.Clamp(MasterVolume, 0, 100) / 100f;
        return tone * master;
    }

    private void SetState(PlaybackState state, string? filePath, string? error = null)
    {
        // The field is set before listeners run, so IsPlaying already reflects the new state
        // inside a handler. Handler exceptions are logged and swallowed.
        _state = state;
        try
        {
            StateChanged?.Invoke(this, new PlaybackStateChangedEventArgs(state, filePath, error));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "StateChanged handler threw");
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(AudioPlayer));
    }

    public void Dispose()
    {
        // A second call returns at once. The cancel is guarded, so disposal goes on to free the
        // source and the semaphore.
        if (_disposed) return;
        _disposed = true;
        try { _currentCts?.Cancel(); } catch { }
        _currentCts?.Dispose();
        _gate.Dispose();
    }
}
