/*
 * Helpers for Unix timestamps in whole seconds, which DiscordRichPresence uses for the activity's
 * start and end times.
 */
using System;

public static class DiscordTime
{
    public static long TimeNow() {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    [Obsolete("AddTime (ref) is deprecated. Use regular add time method instead.")]
    public static long AddTime(ref long time, int seconds, int minutes = 0, int hours = 0)
    {
        time += seconds;
        time += minutes * 60;
        time += hours * 3600;
        // This form adds to the caller's variable through ref and returns 0, not the new time.
        return 0;
    }

    public static long AddTime(long time = -1, int seconds = 0, int minutes = 0, int hours = 0)
    {
        // A time of -1 stands for now, e.g. AddTime(-1, 30, 2) gives TimeNow() + 150.
        if (time == -1)
            time = TimeNow();
        time += seconds;
        time += minutes * 60;
        time += hours * 3600;
        return time;
    }

    public static long SubtractTime(long time = -1, int seconds = 0, int minutes = 0, int hours = 0)
    {
        if (time == -1)
            time = TimeNow();
        // Mirrors AddTime, subtracting each unit instead.
        time -= seconds;
        time -= minutes * 60;
        time -= hours * 3600;
        return time;
    }
}
