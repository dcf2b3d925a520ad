namespace SchoolBell.Windows.Models;

// Rows of the local SQLite cache (AppDbContext).

/// <summary>
/// One cached day: Id and Date are its "yyyy-MM-dd" date, Json the ScheduleDay.
/// </summary>
public class CachedSchedule
{
    public string Id { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Json { get; set; } = string.Empty;
}

public class CachedTone
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? Etag { get; set; }
    public string FilePath { get; set; } = string.Empty;
}

public class CachedExam
{
    public string Id { get; set; } = string.Empty;
    public string ExamDate { get; set; } = string.Empty;
}

/// <summary>
/// A bell log entry waiting for upload; Json is the LogEntry.
/// </summary>
public class PendingLog
{
    public string LogId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string Json { get; set; } = string.Empty;
}

public class AppSetting
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
