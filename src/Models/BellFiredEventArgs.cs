/*
 * Describes one bell firing: its block, bell type and tone, the scheduled and actual UTC times,
 * and the outcome with an optional error.
 */
namespace SchoolBell.Windows.Models;

public class BellFiredEventArgs : EventArgs
{
    public required string BlockId { get; init; }
    public required string BlockName { get; init; }
    public required BellType BellType { get; init; }
    public string? ToneId { get; init; }
    public DateTime ScheduledTimeUtc { get; init; }
    public DateTime ActualTimeUtc { get; init; }
    public BellStatus Status { get; init; }
    public string? Error { get; init; }
}
