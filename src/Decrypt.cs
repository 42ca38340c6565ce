/*
 * Transforms text in two ways. Xor combines each character with a key that repeats over the text.
 * Rotate shifts digits and Latin letters, each within its own range. DecryptKey rewrites the
 * stored key by combining it with the secondary key in the same way Xor combines text with a key.
 */
using System.Collections.Generic;

public static class Decrypt
{
    static string encryptedKey = "";
    static string secondaryKey = "";

    static void Awake()
    {
        DecryptKey();
    }

    public static string Xor(string text)
    {
        return Xor(text, encryptedKey);
    }
    public static string Xor(string text, string key)
    {
        if (key == "") return "";
        string result = "";
        for (int i = 0; i < text.Length; i++)
        {
            // Where the text and key characters are equal, the text character is kept, so a
            // matching pair never turns into the null character.
            if (text[i] == key[i % key.Length]) result += text[i];
            else result += (char)(text[i] ^ key[i % key.Length]);
        }
        return result;
    }

    public static void DecryptKey()
    {
        if (secondaryKey == "") return;
        string key = "";
        for (int i = 0; i < encryptedKey.Length; i++)
        {
            if (encryptedKey[i] == secondaryKey[i % secondaryKey.Length]) key += encryptedKey[i];
            else key += (char)(encryptedKey[i] ^ secondaryKey[i % secondaryKey.Length]);
        }
        encryptedKey = key;
    }

    public static string Rotate(string text, int shift)
    {
        // wrap folds n into 0..size-1 by repeatedly subtracting or adding size.
        int wrap(int n, int size) { while (n >= size) n -= size; while (n < 0) n += size; return n; }
        char[] chars = text.ToCharArray();
        List<(int, int)> ranges = new List<(int, int)>
        {
            ('0', '9'),
            ('A', 'Z'),
            ('a', 'z'),
        };

        for (int index = 0; index < text.Length; index++)
        {
            int c = text[index];
            foreach ((int first, int last) in ranges)
            {
                // For example, 'y' with shift 3 gives 24+3=27, which wraps in 26 to 1, giving 'b'.
                // '0' with shift -1 wraps to '9'. Characters outside the three ranges stay
                // unchanged.
                if (c >= first && c <= last)
                    chars[index] = (char)(wrap((c - first) + shift, last - first + 1) + first);
            }
        }

        return new string(chars);
    }
}
