/// <summary>
/// Every button type gives the changelog address ending in the lowercased game name, for example
/// ifscl.
/// </summary>
public static class SideButton
{
    public enum TypeButton { Changelog }

    public static string GetCurrentLink(Game game, TypeButton type)
    {
        switch (type)
        {
            default: return "https://changelog.example/" + game.ToString().ToLower();
        }
    }
}
