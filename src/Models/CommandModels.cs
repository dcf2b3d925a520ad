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

public class Command
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// PLAY_TONE or STOP; other types are acked as skipped.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public CommandPayload? Payload { get; set; }
}

public class CommandFiredEventArgs : EventArgs
{
    public CommandFiredEventArgs(Command command, string status, string? error)
    {
        Command = command;
        Status = status;
        Error = error;
    }

    public Command Command { get; }
    /// <summary>
    /// The ack status sent for the command, one of the CommandAckStatus values.
    /// </summary>
    public string Status { get; }
    public string? Error { get; }
}
