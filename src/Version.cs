using System;

/// <summary>
/// A build version: num1.num2.num3.num4
/// </summary>
[Serializable]
public class Version
{
    public int num1, num2, num3, num4;

    /// <summary>
    /// Default value when no version is available (e.g. missing cell in the online data)
    /// </summary>
    public static Version Unavailable => CreateFromNumbers(9999, 9999, 9999, 9999);

    /// <summary>
    /// Marker for builds set up by hand (custom build URL)
    /// </summary>
    public static Version Custom => CreateFromNumbers(-1, -1, -1, -1);

    public Version(int num1, int num2 = 0, int num3 = 0, int num4 = 0)
    {
        this.num1 = num1;
        this.num2 = num2;
        this.num3 = num3;
        this.num4 = num4;
    }

    public static Version CreateFromNumbers(int num1, int num2, int num3, int num4) => new Version(num1, num2, num3, num4);

    /// <summary>
    /// Reads "a.b.c.d" (missing parts are 0); anything else is Unavailable
    /// </summary>
    public static Version CreateFromFullNumber(string fullNumber)
    {
        string[] parts = (fullNumber ?? "").Trim().Split('.');
        int[] nums = new int[4];
        if (parts.Length > 4) return Unavailable;
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out nums[i])) return Unavailable;
        }
        return new Version(nums[0], nums[1], nums[2], nums[3]);
    }

    public static bool IsUnavailable(Version v) => v is null || v == Unavailable;

    public string niceNumber(bool short3 = true) => num1 + "." + num2 + "." + num3 + (short3 ? "" : "." + num4);

    public override string ToString() => niceNumber(false);

    // null stands below every version (e.g. no earliest supported version)
    static int Compare(Version a, Version b)
    {
        if (a is null || b is null) return a is null ? (b is null ? 0 : -1) : 1;
        int c = a.num1.CompareTo(b.num1);
        if (c == 0) c = a.num2.CompareTo(b.num2);
        if (c == 0) c = a.num3.CompareTo(b.num3);
        if (c == 0) c = a.num4.CompareTo(b.num4);
        return c;
    }

    public static bool operator ==(Version a, Version b) => Compare(a, b) == 0;
    public static bool operator !=(Version a, Version b) => Compare(a, b) != 0;
    public static bool operator <(Version a, Version b) => Compare(a, b) < 0;
    public static bool operator >(Version a, Version b) => Compare(a, b) > 0;
    public static bool operator <=(Version a, Version b) => Compare(a, b) <= 0;
    public static bool operator >=(Version a, Version b) => Compare(a, b) >= 0;

    public override bool Equals(object obj) => obj is Version v && this == v;
    public override int GetHashCode() => (num1, num2, num3, num4).GetHashCode();
}
