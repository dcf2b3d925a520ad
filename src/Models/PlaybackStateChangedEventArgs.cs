/*
 * Immutable notice of a playback state change; the file path and error default to null.
 */
namespace SchoolBell.Windows.Models;

public class PlaybackStateChangedEventArgs : EventArgs
{
    public PlaybackStateChangedEventArgs(PlaybackState state, string? filePath = null, string? error = null)
    {
        State = state;
        FilePath = filePath;
        Error = error;
    }

    public PlaybackState State { get; }
    public string? FilePath { get; }
    public string? Error { get; }
}
