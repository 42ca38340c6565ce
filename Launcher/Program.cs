using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Starts the launcher as Unity does: the project's settings, the scene, the focus, then the frame loop until Application.Quit
/// or the end of the typed input (see HostConsole).
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        Application.companyName = "Rentavex";
        Application.productName = "Rentavex Launcher";
        Application.version = typeof(Program).Assembly.GetName().Version.ToString();
        Application.dataPath = Path.Combine(AppContext.BaseDirectory, "Launcher_Data");

        Console.WriteLine(HostConsole.Help);
        LauncherScene.Build();
        PlayerLoop.SendApplicationFocus(true);
        HostConsole.Run(Console.In);
        PlayerLoop.Shutdown();
    }
}
