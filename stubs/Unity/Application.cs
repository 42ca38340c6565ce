// Stand-in for the Unity engine (UnityEngine): the application, its log, PlayerPrefs, Resources, the screen and the clipboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese,
        Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian,
        Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
        Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;

        // What Unity reads from the project's settings; the start program sets them
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");
        public static string version { get; set; } = "0.0.0.0";
        public static string companyName { get; set; } = "DefaultCompany";
        public static string productName { get; set; } = "Product";

        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        internal static bool quitting;

        // From the environment's language, e.g. LANG=fr_FR.UTF-8
        public static SystemLanguage systemLanguage
        {
            get
            {
                string lang = new[] { "LC_ALL", "LC_MESSAGES", "LANG" }.Select(Environment.GetEnvironmentVariable).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
                string code = lang.Split('_', '.', '-')[0];
                try
                {
                    if (code.Length == 2 && Enum.TryParse(new CultureInfo(code).EnglishName, out SystemLanguage l)) return l;
                }
                catch (CultureNotFoundException) { }
                return SystemLanguage.Unknown;
            }
        }

        // The browser is a host: the address is printed
        public static void OpenURL(string url) => Console.WriteLine("Application.OpenURL: " + url);

        public static void Quit()
        {
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    if (!handler()) return;
            // Unity's player shuts down at this point; here, once every wantsToQuit handler has
            // returned true, Quit only prints and sets the quitting flag.
            Console.WriteLine("Application.Quit");
            quitting = true;
        }

        public static bool isQuitting => quitting;

        // The application has ended: a new scene starts from a clean state
        internal static void Reset()
        {
            quitting = false;
            wantsToQuit = null;
            logMessageReceived = null;
        }

        internal static void Log(string message, string stackTrace, LogType type)
        {
            lock (typeof(Debug))
            {
                Console.WriteLine((type == LogType.Log ? "" : type + ": ") + message);
                logMessageReceived?.Invoke(message, stackTrace, type);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    // Kept in <configuration folder>/unity3d/<company>/<product>/prefs.json, as Unity does on Linux
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static string loadedFrom;

        static string path => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "unity3d", Application.companyName, Application.productName, "prefs.json");

        static Dictionary<string, object> data
        {
            get
            {
                if (prefs == null || loadedFrom != path)
                {
                    loadedFrom = path;
                    prefs = new Dictionary<string, object>();
                    if (File.Exists(loadedFrom))
                        foreach (KeyValuePair<string, JsonElement> kv in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(loadedFrom)))
                            prefs[kv.Key] = kv.Value.ValueKind == JsonValueKind.Number ? kv.Value.GetInt32() : (object)kv.Value.GetString();
                }
                return prefs;
            }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(data));
        }

        public static bool HasKey(string key) => data.ContainsKey(key);
        public static void DeleteKey(string key) { data.Remove(key); Save(); }
        public static int GetInt(string key, int defaultValue = 0) => data.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") => data.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        /// <summary>
        /// Each SetInt, SetString and DeleteKey writes the file at once; Unity keeps changes in
        /// memory until Save is called or the application quits.
        /// </summary>
        public static void SetInt(string key, int value) { data[key] = value; Save(); }
        public static void SetString(string key, string value) { data[key] = value; Save(); }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    // Files shipped in a Resources folder beside the assemblies: images as Sprite or Texture2D, anything else as TextAsset
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            string file = Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault();
            if (file == null) return null;
            // Every type but TextAsset is read as an image, so a text file asked for as Object or
            // any other type gives null, where Unity returns the asset it holds.
            if (systemTypeInstance == typeof(TextAsset)) return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
            Texture2D texture = new Texture2D(0, 0) { name = Path.GetFileName(path) };
            if (!texture.LoadImage(File.ReadAllBytes(file))) return null;
            if (systemTypeInstance == typeof(Texture2D)) return texture;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }

    public struct RefreshRate { }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public struct DisplayInfo
    {
        public int width, height;
        public RefreshRate refreshRate;
    }

    // One display, a plain stand-in for the device: 1920x1080
    public static class Screen
    {
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 1920, height = 1080 };
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // The size changes at once and fullscreen is ignored; Unity applies a new resolution
            // only after the current frame ends.
            Screen.width = width;
            Screen.height = height;
        }
    }

    // The clipboard is a host: kept in memory
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }
}
