/// <summary>
/// Launch parameters read by WindowManager: -g=/--game:, -a/--auto-dl/--auto-download, --auto-uninst/--auto-uninstall
/// </summary>
public class CommandLineSettings
{
    public Game game = Game.Nothing;
    public bool autoDownload;
    public bool autoUninstall;
}
