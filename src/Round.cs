/// <summary>
/// Rounds through double System.Math.Round, which sends midpoints to the even digit.
/// </summary>
public static class Round
{
    public static float RoundToDecimals(float value, int decimals)
    {
        return (float)System.Math.Round(value, decimals);
    }
}
