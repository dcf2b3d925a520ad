using SchoolBell.Windows.Helpers;

namespace SchoolBell.Windows.Tests;

public class ConnectionEvaluatorTests
{
    private static readonly DateTime Now = new(2026, 12, 14, 6, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(false, true, 1, ConnectionState.Idle)]      // signed out wins over everything
    [InlineData(true, false, 1, ConnectionState.Offline)]   // no network
    [InlineData(true, true, 6, ConnectionState.Offline)]    // last signal older than the window
    [InlineData(true, true, 5, ConnectionState.Online)]     // exactly the window still counts
    [InlineData(true, true, null, ConnectionState.Online)]  // no signal yet
    public void Compute_follows_login_then_network_then_staleness(bool loggedIn, bool online, int? minutesSinceSignal, ConnectionState expected)
    {
        DateTime? lastSync = minutesSinceSignal is int m ? Now.AddMinutes(-m) : null;

        var state = ConnectionEvaluator.Compute(loggedIn, online, lastSync, null, TimeSpan.FromMinutes(5), Now);

        Assert.Equal(expected, state);
    }
}
