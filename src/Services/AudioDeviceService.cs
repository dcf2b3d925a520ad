/*
 * Lists the audio outputs a user can pick: a system-default entry first, then one entry per
 * WaveOut device index.
 */
using NAudio.Wave;
using Serilog;

namespace SchoolBell.Windows.Services;

public sealed class AudioDeviceService : IAudioDeviceService
{
    private readonly ILogger _logger;

    public AudioDeviceService(ILogger logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<AudioOutputDevice> Enumerate()
    {
        var devices = new List<AudioOutputDevice>
        {
            // Sentinel that lets NAudio pick the Windows default device.
            new(string.Empty, "System default", IsSystemDefault: true),
        };

        try
        {
            for (var i = 0; i < WaveOut.DeviceCount; i++)
            {
                var capabilities = WaveOut.GetCapabilities(i);
                // A blank product name gets an index-based label such as "Output device 2".
                var name = string.IsNullOrWhiteSpace(capabilities.ProductName)
                    ? $"Output device {i}"
                    : capabilities.ProductName.Trim();
                // The id is the WaveOut index written as text.
                devices.Add(new AudioOutputDevice(i.ToString(), name, IsSystemDefault: false));
            }
        }
        catch (Exception ex)
        {
            // On failure the list keeps the default entry and any devices added before the error.
            _logger.Warning(ex, "Failed to enumerate WaveOut output devices");
        }

        return devices;
    }
}
