using System.Text.Json.Serialization;

namespace SchoolBell.Windows.Models;

public class ScheduleRangeResponse
{
    public List<ScheduleDay> Items { get; set; } = new();
}

public class ScheduleDay
{
    /// <summary>
    /// Date is read as yyyy-MM-dd by TimeZoneHelper, with Timezone as the zone id.
    /// </summary>
    public string Date { get; set; } = string.Empty;
    public string? DayLabel { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public string DayType { get; set; } = string.Empty;
    public List<Block> Blocks { get; set; } = new();
    public List<ScheduleEvent> Events { get; set; } = new();
    public ExamInfo? ExamInfo { get; set; }
    /// <summary>
    /// Version of the day's schedule as sent by the server.
    /// </summary>
    public int ScheduleVersion { get; set; }
}

public class BellEvent
{
    public string ToneId { get; set; } = string.Empty;
    public string ToneUrl { get; set; } = string.Empty;
    /// <summary>
    /// Repeat count and gap between plays for this bell tone.
    /// </summary>
    public int Repeat { get; set; }
    public double Gap { get; set; }
}

public class ExamInfo
{
    public int TotalExamsToday { get; set; }
    public List<ExamSlot> Exams { get; set; } = new();
}
