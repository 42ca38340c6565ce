/// <summary>
/// The games the launcher handles; Nothing stands for the launcher itself
/// </summary>
public enum Game
{
    Nothing,
    IFSCL,
    LyokoConquerors
}
