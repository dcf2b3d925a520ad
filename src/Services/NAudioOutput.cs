using NAudio.Wave;

namespace SchoolBell.Windows.Services;

/// <summary>
/// AudioPlayer's default output: NAudio's event-driven WaveOut (WaveOutEvent before NAudio 3). It
/// is the sound device's door, so it needs winmm and runs only on Windows.
/// </summary>
public sealed class NAudioOutputFactory : IAudioOutputFactory
{
    public IAudioOutput Create(int deviceNumber = -1) => new NAudioOutput(new WaveOut { DeviceNumber = deviceNumber });
}

public sealed class NAudioOutput : IAudioOutput
{
    private readonly WaveOut _waveOut;
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public NAudioOutput(WaveOut waveOut)
    {
        _waveOut = waveOut;
        _waveOut.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is null) _stopped.TrySetResult();
            else _stopped.TrySetException(e.Exception);
        };
    }

    public void Init(IWaveProvider source) => _waveOut.Init(source);

    public void Play() => _waveOut.Play();

    public void Stop() => _waveOut.Stop();

    public void SetVolume(float volume) => _waveOut.Volume = volume;

    public Task WaitForCompletionAsync(CancellationToken cancellationToken = default) =>
        _stopped.Task.WaitAsync(cancellationToken);

    public void Dispose() => _waveOut.Dispose();
}
