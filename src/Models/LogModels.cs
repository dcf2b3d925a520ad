/*
 * A log entry, the batch that sends entries and the reply counting accepted and duplicate entries,
 * plus an event argument that reports how many entries were uploaded.
 */
namespace SchoolBell.Windows.Models;

public class LogEntry
{
    /// <summary>
    /// Each new entry gets a fresh GUID string, but an entry read from JSON keeps the id found
    /// there.
    /// </summary>
    public string LogId { get; set; } = Guid.NewGuid().ToString();
    public LogEvent Event { get; set; }
    public DateTime ScheduledTime { get; set; }
    public DateTime ActualTime { get; set; }
    public string? SourceRefId { get; set; }
    public string? ToneId { get; set; }
    public LogStatus Status { get; set; }
    public Dictionary<string, object?>? Payload { get; set; }
}

public class LogBatchRequest
{
    public List<LogEntry> Logs { get; set; } = new();
}

public class LogBatchResponse
{
    public int Accepted { get; set; }
    public int Duplicates { get; set; }
}

public class LogsUploadedEventArgs : EventArgs
{
    public LogsUploadedEventArgs(int count)
    {
        Count = count;
    }

    public int Count { get; }
}
