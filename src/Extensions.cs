/*
 * Provides string, button-event and time-span helpers, like capitalizing text or formatting
 * durations.
 */
using System;
using UnityEngine.UI;

public static class Extensions
{
    public static string FirstToUpper(this string str)
    {
        return str.Substring(0, 1).ToUpper() + str.Substring(1).ToLower();
    }
    public static Button.ButtonClickedEvent CreateEvent(this Button.ButtonClickedEvent e, UnityEngine.Events.UnityAction a)
    {
        // A null action leaves the event unchanged; otherwise removing first keeps the same action
        // from being registered twice.
        if (a != null)
        {
            e.RemoveListener(a);
            e.AddListener(a);
        }
        return e;
    }
    public static string ToHMSString(this TimeSpan t)
    {
        // Hours are not wrapped at 24, so 26h 5m 3s gives "26:05:03".
        return ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
    }
}
