/*
 * Shapes of the schedule range response. Each ScheduleDay carries its date, timezone, day type,
 * blocks, ring events with optional tone data, exam info and a version number. ScheduleEvent.Type
 * is the only property with its own JSON converter. ScheduleUpdatedEventArgs names the days whose
 * cached copy changed.
 */
using System.Text.Json.Serialization;

namespace SchoolBell.Windows.Models;

public class ScheduleRangeResponse
{
    public List<ScheduleDay> Items { get; set; } = new();
}

public class ScheduleDay
{
    public string Date { get; set; } = string.Empty;
    public string? DayLabel { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public string DayType { get; set; } = string.Empty;
    /// <summary>
    /// Missing arrays leave these as empty lists, but an explicit JSON null sets them to null.
    /// </summary>
    public List<Block> Blocks { get; set; } = new();
    public List<ScheduleEvent> Events { get; set; } = new();
    public ExamInfo? ExamInfo { get; set; }
    public int ScheduleVersion { get; set; }
}

public class BellEvent
{
    public string ToneId { get; set; } = string.Empty;
    public string ToneUrl { get; set; } = string.Empty;
    public int Repeat { get; set; }
    public double Gap { get; set; }
}

public class ExamInfo
{
    public int TotalExamsToday { get; set; }
    public List<ExamSlot> Exams { get; set; } = new();
}

/// <summary>
/// One bell of the day, in the flat list that the dashboard shows and the scheduler rings.
/// </summary>
public class ScheduleEvent
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Local wall-clock time in the day's timezone, "HH:mm".
    /// </summary>
    public string Time { get; set; } = string.Empty;
    /// <summary>
    /// Lets the bell type arrive as the enum member's name; with default settings the converter
    /// also accepts numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BellType Type { get; set; }
    /// <summary>
    /// Null when the event carries no tone data.
    /// </summary>
    public BellEvent? Bell { get; set; }
}

public class Block
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SubjectType { get; set; } = string.Empty;
    public string StartTime { get; set; } = string.Empty;
    public string EndTime { get; set; } = string.Empty;
}

public class ExamSlot
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string StartTime { get; set; } = string.Empty;
    public string EndTime { get; set; } = string.Empty;
}

public class ScheduleUpdatedEventArgs : EventArgs
{
    public ScheduleUpdatedEventArgs(IReadOnlyList<string> dates)
    {
        Dates = dates;
    }

    /// <summary>
    /// The "yyyy-MM-dd" dates whose cached day changed.
    /// </summary>
    public IReadOnlyList<string> Dates { get; }
}
