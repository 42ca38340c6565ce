// Stand-in for the Windows taskbar tools: there is no taskbar here, so the progress and overlay are printed when they change.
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
    static string progress = "Taskbar: no progress", overlay = "Taskbar: no overlay";

    public static void SetProgress(TaskbarProgressBarState state, ulong current, ulong max)
    {
        string line = state == TaskbarProgressBarState.NoProgress ? "Taskbar: no progress" : "Taskbar: " + state + " " + current + "/" + max;
        if (line != progress) Console.WriteLine(progress = line);
    }

    public static void SetOverlayIcon(UnityEngine.Texture2D icon, string text)
    {
        // No icon means no overlay, whatever the text
        string line = icon == null ? "Taskbar: no overlay" : "Taskbar: overlay " + text;
        if (line != overlay) Console.WriteLine(overlay = line);
    }
}
