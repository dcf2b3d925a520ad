using System.Text.Json.Serialization;

namespace SchoolBell.Windows.Models;

public class PendingCommandsResponse
{
    public List<Command> Commands { get; set; } = new();
}

public class CommandPayload
{
    public string ToneUrl { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to one play when the payload omits a count.
    /// </summary>
    public int RepeatCount { get; set; } = 1;
    public double GapSeconds { get; set; }
    public int Volume { get; set; }
}

public class AckRequest
{
    public string Status { get; set; } = string.Empty;
    public string? Error { get; set; }
}
