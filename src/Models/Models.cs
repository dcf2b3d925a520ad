namespace SchoolBell.Windows.Models;

// ACK status values for POST /api/commands/:id/ack
public static class CommandAckStatus
{
    /// <summary>
    /// These strings are sent verbatim as the ack status, so their spelling must match what the
    /// server accepts.
    /// </summary>
    public const string Fired = "FIRED";
    public const string Skipped = "SKIPPED";
    public const string Error = "ERROR";
}

public enum BlockState
{
    Upcoming, // Not started yet
    Current, // In progress
    Completed // Already ended
}

public enum BellType
{
    Start, // School start
    End, // School end
    Warning, // Warning before something
    ExamStart, // Exam day starting bell
    ExamHourly, // Hourly exam reminder
    ExamWarning, // Exam window warning
    ExamEnd, // Exam day ending bell
    Manual, // Manual bell trigger
    Event, // Special schedule event (fire drill, etc.)
}

/// <summary>
/// Member names are upper-case, unlike the other enums, so their text form reads the same as the
/// ack and log status strings.
/// </summary>
public enum BellStatus
{
    FIRED, // Bell played successfully
    MISSED, // Bell was not played (app was closed, etc.)
    SKIPPED, // Manually skipped via command
    ERROR // Bell playback failed
}

public enum LogEvent
{
    BLOCK_START,
    BLOCK_END,
    WARNING,
    EXAM_START,
    EXAM_HOURLY,
    EXAM_WARNING,
    EXAM_END,
    MANUAL
}

public enum LogStatus
{
    FIRED,
    MISSED,
    SKIPPED,
    ERROR
}

public enum PlaybackState
{
    Idle,
    Playing,
    Error
}

public enum ToneDownloadStatus
{
    Downloaded,
    NotModified
}
