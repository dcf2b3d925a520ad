namespace SchoolBell.Windows.Services;

/// <summary>
/// The system clock and real delays.
/// </summary>
public class RealTimerProvider : ITimerProvider
{
    public DateTime UtcNow => DateTime.UtcNow;

    public Task DelayAsync(int millisecondsDelay, CancellationToken cancellationToken = default) =>
        Task.Delay(millisecondsDelay, cancellationToken);
}
