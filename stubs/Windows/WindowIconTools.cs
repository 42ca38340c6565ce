// Stand-in for the Windows taskbar tools: there is no taskbar here, so the progress and overlay are kept and printed.
using System;

public enum TaskbarProgressBarState
{
    NoProgress,
    Normal,
    Paused,
    Error
}

public static class WindowIconTools
{
    public static TaskbarProgressBarState ProgressState { get; private set; } = TaskbarProgressBarState.NoProgress;
    public static ulong ProgressCurrent { get; private set; }
    public static ulong ProgressMax { get; private set; }
    public static UnityEngine.Texture2D OverlayIcon { get; private set; }
    public static string OverlayText { get; private set; } = "";

    public static void SetProgress(TaskbarProgressBarState state, ulong current, ulong max)
    {
        if (state == ProgressState && current == ProgressCurrent && max == ProgressMax)
            return;
        ProgressState = state;
        ProgressCurrent = current;
        ProgressMax = max;
        if (state == TaskbarProgressBarState.NoProgress)
            Console.WriteLine("Taskbar: no progress");
        else
            Console.WriteLine("Taskbar: " + state + " " + current + "/" + max);
    }

    public static void SetOverlayIcon(UnityEngine.Texture2D icon, string text)
    {
        if (icon == OverlayIcon && text == OverlayText)
            return;
        OverlayIcon = icon;
        OverlayText = text;
        // No icon means no overlay, whatever the text
        if (icon == null)
            Console.WriteLine("Taskbar: no overlay");
        else
            Console.WriteLine("Taskbar: overlay " + text);
    }
}
