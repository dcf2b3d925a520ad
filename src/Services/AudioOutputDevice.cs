namespace SchoolBell.Windows.Services;

/// <summary>
/// A playback device for the settings picker; Id is the WaveOut device number as a string, empty
/// for the system default.
/// </summary>
public record AudioOutputDevice(string Id, string Name, bool IsSystemDefault);
