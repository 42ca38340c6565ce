/// <summary>
/// Platforms a build is published for (online data rows use their first three letters: .win, .lin)
/// </summary>
public enum Platform
{
    Win,
    Linux
}
