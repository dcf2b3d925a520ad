/*
 * User preferences whose defaults come from Constants. Defaults() just returns a new instance, and
 * Clamp pulls loaded values back into their allowed ranges.
 */
using SchoolBell.Windows.Helpers;

namespace SchoolBell.Windows.Models;

public class UserSettings
{
    public string OutputDeviceId { get; set; } = Constants.DefaultOutputDeviceId;
    public int MasterVolume { get; set; } = Constants.DefaultBellVolume;
    public int SyncIntervalMinutes { get; set; } = Constants.SyncIntervalMinutes;
    public bool AutoSyncOnStartup { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool ShowTrayBalloon { get; set; } = true;
    public bool StartMinimized { get; set; } = false;
    public string LogLevel { get; set; } = Constants.DefaultLogLevel;
    public int LogRetentionDays { get; set; } = Constants.DefaultLogRetentionDays;

    public static UserSettings Defaults() => new();

    /// <summary>
    /// For example, a MasterVolume of 150 becomes 100, a SyncIntervalMinutes of 0 becomes 1, and a
    /// LogRetentionDays of 400 becomes 365. A blank LogLevel falls back to the default, and
    /// OutputDeviceId is not checked.
    /// </summary>
    public void Clamp()
    {
        MasterVolume = Math.Clamp(MasterVolume, 0, 100);
        SyncIntervalMinutes = Math.Clamp(SyncIntervalMinutes, 1, 240);
        LogRetentionDays = Math.Clamp(LogRetentionDays, 1, 365);
        if (string.IsNullOrWhiteSpace(LogLevel)) LogLevel = Constants.DefaultLogLevel;
    }
}

public class WindowStateSnapshot
{
    public double Width { get; set; }
    public double Height { get; set; }
    public double? Left { get; set; }
    public double? Top { get; set; }
    public bool Minimized { get; set; }
}
