using System.Collections.Generic;

public static class Decrypt
{
    static string encryptedKey = "";
    static string secondaryKey = "";

    static void Awake()
    {
        DecryptKey();
    }

    public static string Destlit(string decad)
    {
        return Destlit(decad, encryptedKey);
    }
    public static string Destlit(string decad, string cne)
    {
        if (cne == "") return "";
        string echad = "";
        for (int i = 0; i < decad.Length; i++)
        {
            if (decad[i] == cne[i % cne.Length]) echad += decad[i];
            else echad += (char)((int)decad[i] ^ (int)cne[i % cne.Length]);
        }
        return echad;
    }

    public static void DecryptKey()
    {
        if (secondaryKey == "") return;
        string ciph = "";
        for (int i = 0; i < encryptedKey.Length; i++)
        {
            if (encryptedKey[i] == secondaryKey[i % secondaryKey.Length]) ciph += encryptedKey[i];
            else ciph += (char)((int)encryptedKey[i] ^ (int)secondaryKey[i % secondaryKey.Length]);
        }
        encryptedKey = ciph;
    }

    public static string Dealstca(string decad, int cne)
    {
        int loopder(int n, int s) { while (n >= s) n -= s; while (n < 0) n += s; return n; }
        char[] ehat = decad.ToCharArray();
        List<(int, int)> dl = new List<(int, int)>
        {
            ((int)'0', (int)'9'),
            ((int)'A', (int)'Z'),
            ((int)'a', (int)'z'),
        };

        for (int i1 = 0; i1 < decad.Length; i1++)
        {
            int i = (int)decad[i1];
            foreach ((int iN, int lo) in dl)
            {
                if (i >= iN && i <= lo)
                    ehat[i1] = (char)(loopder((i - iN) + cne, lo - iN + 1) + iN);
            }
        }

        return new string(ehat);
    }
}
