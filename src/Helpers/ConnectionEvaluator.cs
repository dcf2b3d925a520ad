using System;

namespace SchoolBell.Windows.Helpers;

/// <summary>
/// Connection rule: requires an internet connection; <see cref="ConnectionState.Offline"/> when the
/// latest sync/session timestamp is older than the stale window, otherwise <see cref="ConnectionState.Online"/>.
/// </summary>
public static class ConnectionEvaluator
{
    /// <summary>
    /// Order matters: logged-out wins over offline, and offline over staleness. With no timestamps
    /// at all the result is Online.
    /// </summary>
    public static ConnectionState Compute(
        bool loggedIn,
        bool online,
        DateTime? lastSyncUtc,
        DateTime? sessionOpenedUtc,
        TimeSpan staleWindow,
        DateTime nowUtc)
    {
        if (!loggedIn)
        {
            return ConnectionState.Idle;
        }

        if (!online)
        {
            return ConnectionState.Offline;
        }

        var recent = MaxUtc(lastSyncUtc, sessionOpenedUtc);
        // Strictly greater: a gap of exactly staleWindow still counts as Online. A future
        // timestamp gives a negative gap and stays Online.
        if (recent is { } r && nowUtc - r > staleWindow)
        {
            return ConnectionState.Offline;
        }

        return ConnectionState.Online;
    }

    private static DateTime? MaxUtc(DateTime? a, DateTime? b)
    {
        if (a is null)
        {
            return b;
        }

        if (b is null)
        {
            return a;
        }

        // On equal times either value is returned; it makes no difference.
        return a.Value >= b.Value ? a : b;
    }
}
