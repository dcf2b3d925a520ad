/*
 * Converts a day's "yyyy-MM-dd" date and "HH:mm" time strings to UTC, and back, in a named time
 * zone. FindZone falls back to Constants.DefaultTimeZone and then to UTC, so an unknown zone name
 * never stops a conversion.
 */
using System.Globalization;
using SchoolBell.Windows.Helpers;

namespace SchoolBell.Windows.Services;

public static class TimeZoneHelper
{
    public static DateTime ToUtc(string time, string date, string ianaTimezone)
    {
        var tz = FindZone(ianaTimezone);
        // Marking the value Unspecified makes ConvertTimeToUtc read it as wall-clock time in tz.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(Combine(date, time), DateTimeKind.Unspecified), tz);
    }

    public static DateTime ToLocal(DateTime utc, string ianaTimezone)
    {
        var tz = FindZone(ianaTimezone);
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz);
    }

    public static TimeZoneInfo FindZone(string ianaTimezone)
    {
        if (!string.IsNullOrWhiteSpace(ianaTimezone))
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(ianaTimezone); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        try { return TimeZoneInfo.FindSystemTimeZoneById(Constants.DefaultTimeZone); }
        catch { return TimeZoneInfo.Utc; }
    }

    private static DateTime Combine(string date, string time)
    {
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            // If the date is not in "yyyy-MM-dd" form, a looser invariant-culture parse is tried;
            // if that also fails, today's UTC date is used.
            if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                d = DateTime.UtcNow.Date;
        }
        var parts = (time ?? string.Empty).Split(':');
        var hh = parts.Length > 0 && int.TryParse(parts[0], out var h) ? h : 0;
        var mm = parts.Length > 1 && int.TryParse(parts[1], out var m) ? m : 0;
        // "25:75" clamps to 23:59, "7" gives 07:00, and a part that is not a number counts as 0.
        hh = Math.Clamp(hh, 0, 23);
        mm = Math.Clamp(mm, 0, 59);
        return d.Date.AddHours(hh).AddMinutes(mm);
    }
}
