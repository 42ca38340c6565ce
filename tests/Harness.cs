/*
 * Gives each xUnit test one freshly reset launcher. Static fields of the launcher assembly go back
 * to their first values, and a temporary folder holds config, logs and installs. An HttpListener
 * on a free loopback port answers with whatever bytes a test registered for a path. A test
 * registers sheets and builds with Serve, ServeSheets or ServeFilesBuild before Start builds the
 * scene, then steps frames with Until or Frames and acts through HostConsole commands. Console
 * output is captured so a timeout can show its last lines, and Dispose undoes the console,
 * listener and folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One launcher a test: a clean state, its own folders, the scene built by the start program's LauncherScene,
/// and a server on 127.0.0.1 serving the sheets and builds the launcher downloads.
/// </summary>
public class Harness : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps leftovers from a failed delete apart from the next test;
    /// config, logs, installs, builds and the child launcher all live below this folder.
    /// </summary>
    public readonly string dir = Path.Combine(Path.GetTempPath(), "rentavex-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Maps an absolute request path to its body, and a path missing here is answered with 404.
    /// Locking this dictionary also guards requests and delays.
    /// </summary>
    public readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
    /// <summary>
    /// Each request as method, one space and absolute path, such as "GET /ifscl.zip", in arrival
    /// order; Requested counts matches here.
    /// </summary>
    public readonly List<string> requests = new List<string>();
    /// <summary>
    /// Milliseconds to hold the rest of a body after its first byte, keyed by path; a path with no
    /// entry is sent at once.
    /// </summary>
    public readonly Dictionary<string, int> delays = new Dictionary<string, int>();
    public readonly StringWriter output = new StringWriter();
    public string url;
    readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// The real standard output, saved before the constructor redirects it, so Dispose can put it
    /// back.
    /// </summary>
    readonly TextWriter console = Console.Out;

    /// <summary>
    /// The versions sheet is requested under /d/, then the ID taken from OnlineDataRetriever
    /// through Decrypt.Rotate and Trim, then /export, below the sheetsURL the constructor sets.
    /// </summary>
    public static readonly string versionsPath = "/d/" + Decrypt.Rotate(OnlineDataRetriever.fallbackVersionControl, -11).Trim() + "/export";
    public static readonly string knownIssuesPath = "/d/" + Decrypt.Rotate(OnlineDataRetriever.knownIssues, -14).Trim() + "/export";
    public const string modePath = "/d//export";

    /// <summary>
    /// With server false nothing listens on the chosen port, so every fetch fails to connect; the
    /// no-connexion test depends on this.
    /// </summary>
    public Harness(bool server = true)
    {
        // Any player loop left by an earlier test is shut before statics are reset, so no old
        // object keeps running against the fresh values.
        PlayerLoop.Shutdown();
        ResetStatics();
        Directory.CreateDirectory(dir);
        // Whatever is stored under the XDG config location goes into this test's folder, so one
        // test's settings are not seen by the next.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
        Logger.logFileFolder = dir;
        Application.companyName = "Rentavex";
        Application.productName = "Rentavex Launcher";
        Application.version = "1.4.2.17";
        Application.dataPath = Path.Combine(dir, "Launcher_Data");
        Console.SetOut(output);

        // Binding port 0 lets the system pick a free port, which is read and released at once and
        // then reused for the listener's prefix.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = "http://127.0.0.1:" + port;
        Online.GoogleDrive.sheetsURL = url + "/d/";
        if (!server) return;
        listener.Prefixes.Add(url + "/");
        listener.Start();
        // The serving thread is a background thread, so it never keeps the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    // src keeps much static state: each test starts from the values the types began with (new empty collections and events)
    static Dictionary<FieldInfo, object> initial;
    /// <summary>
    /// The first call takes a snapshot of every settable static field and later calls only restore
    /// from it. Nulls, strings, value types and non-empty collections are put back as the stored
    /// value, the same object for a collection. Any other reference, such as an initially empty
    /// list, is replaced by a new instance of its runtime type, which needs a parameterless
    /// constructor. So a list one test filled starts empty again in the next.
    /// </summary>
    static void ResetStatics()
    {
        if (initial == null)
        {
            initial = new Dictionary<FieldInfo, object>();
            foreach (Type t in typeof(UpdaterManager).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition && !t.Name.StartsWith("<")))
            {
                // Running the static constructor first makes the snapshot hold the initializer
                // values rather than the type's default values.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                // Consts have no storage, and readonly statics are skipped and left as they are.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
                    initial[f] = f.GetValue(null);
            }
        }
        foreach ((FieldInfo f, object v) in initial)
            f.SetValue(null, v == null || v is string || f.FieldType.IsValueType || (v is System.Collections.ICollection c && c.Count > 0) ? v : Activator.CreateInstance(v.GetType()));
    }

    /// <summary>
    /// GetContext throws once the listener is stopped, which ends this loop. Each request goes to
    /// the thread pool so a held answer does not block the others.
    /// </summary>
    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Answer(c));
        }
    }

    /// <summary>
    /// A body of null means not served and gets 404; a HEAD request still gets the status and
    /// Content-Length but no body.
    /// </summary>
    void Answer(HttpListenerContext c)
    {
        string path = c.Request.Url.AbsolutePath;
        byte[] body;
        int delay;
        lock (served)
        {
            requests.Add(c.Request.HttpMethod + " " + path);
            served.TryGetValue(path, out body);
            delays.TryGetValue(path, out delay);
        }
        try
        {
            c.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) c.Response.ContentLength64 = body.Length;
            if (body != null && c.Request.HttpMethod != "HEAD")
            {
                // A held answer sends its first byte at once and the rest after the delay
                int first = delay > 0 ? Math.Min(1, body.Length) : 0;
                c.Response.OutputStream.Write(body, 0, first);
                c.Response.OutputStream.Flush();
                Thread.Sleep(delay);
                c.Response.OutputStream.Write(body, first, body.Length - first);
            }
            c.Response.Close();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Tests call this to cut the connection mid-download; writes still running for held answers
    /// then fail inside Answer.
    /// </summary>
    public void StopServer() => listener.Stop();
    public void Serve(string path, string text) => Serve(path, Encoding.UTF8.GetBytes(text));
    public void Serve(string path, byte[] body) { lock (served) served[path] = body; }
    public int Requested(string request) { lock (served) return requests.Count(r => r == request); }

    /// <summary>The mode sheet ("0" normal) and a versions sheet for the launcher and both games (cells empty: not served).</summary>
    public void ServeSheets(string mode = "0", string rentavex = "1.4.2.17", string ifscl = "", string lc = "", string ifsclURL = "", string lcURL = "", string earliest = "1.0.0.0", string unsupported = "", string trailerList = "")
    {
        Serve(modePath, mode);
        // Layout of the versions CSV: a header with one column per program, then one row per ID,
        // with the launcher's column first and both games after it.
        Serve(versionsPath, "ID,Rentavex,IFSCL,LyokoConquerors\n" +
            $"curVerNum.win,{rentavex},{ifscl},{lc}\n" +
            $"earSupVerNum.win,{earliest},,\n" +
            $"URL.win,{url}/setup.exe,{ifsclURL},{lcURL}\n" +
            $"unsupVer.win,{unsupported},,\n" +
            $"versionIcon.win,-,{url}/icon.png,{url}/icon.png\n" +
            $"versionLogo.win,-,-,-\n" +
            $"trailerListID,,{trailerList},\n");
        // The base64 bytes are served at /icon.png, the address the versionIcon row gives for both
        // games.
        Serve("/icon.png", Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAADCAYAAAC56t6BAAAAEElEQVR4nGNgQAL/GRgYGAAOAAEAHMGwhQAAAABJRU5ErkJggg=="));
    }

    /// <summary>Offers IFSCL 3.6.1.0 as this zip build, starts the launcher and waits for its Install button.</summary>
    public void StartWithIFSCLOffered(byte[] zip)
    {
        ServeSheets(ifscl: "3.6.1.0", ifsclURL: url + "/ifscl.zip");
        Serve("/ifscl.zip", zip);
        Start();
        Until(() => Active("InstallButton"), what: "install button");
    }

    /// <summary>
    /// Serve everything before calling this, because the launcher starts fetching as soon as the
    /// scene is built.
    /// </summary>
    public GameObject Start()
    {
        GameObject root = LauncherScene.Build();
        PlayerLoop.SendApplicationFocus(true);
        return root;
    }

    /// <summary>
    /// Looked up again on each access, so it finds the object of the current scene; before Start
    /// there is none to find.
    /// </summary>
    public UpdaterManager Updater => UnityEngine.Object.FindFirstObjectByType<UpdaterManager>();
    /// <summary>
    /// The folder under dir/app where tests expect a game to be installed, such as dir/app/IFSCL.
    /// </summary>
    public string GamePath(string game) => Path.Combine(dir, "app", game);

    /// <summary>Steps frames until the condition holds, failing after the time limit.</summary>
    public void Until(Func<bool> condition, double seconds = 20, string what = null)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out waiting for " + (what ?? "the condition") + "\n" + Tail());
            PlayerLoop.Frame();
            // The short sleep gives the server thread and the launcher's background work time to
            // move between frames.
            Thread.Sleep(5);
        }
    }

    public void Frames(int n) { for (int i = 0; i < n; i++) { PlayerLoop.Frame(); Thread.Sleep(5); } }

    public void Click(string name) => HostConsole.Execute("click " + name);
    public void Key(params string[] keys) => HostConsole.Execute("key " + string.Join(" ", keys));
    public string Screen() => HostConsole.Show();
    public bool Active(string name) => HostConsole.Find(name) != null;
    /// <summary>
    /// The last 40 lines of the captured console, used in timeout messages and for checking recent
    /// log lines.
    /// </summary>
    public string Tail() => string.Join("\n", output.ToString().Split('\n').TakeLast(40));

    /// <summary>Serves a files build under the prefix: its files and the build.meta the launcher's TreeFile writes for them.</summary>
    public void ServeFilesBuild(string prefix, params (string name, string content)[] files)
    {
        // Slashes in the prefix become underscores in the folder name, so "/lc1/" is written to
        // dir/builds_lc1_. The files go to disk because TreeFile builds build.meta from a real
        // folder, and each is also served at prefix plus name.
        string folder = Path.Combine(dir, "builds" + prefix.Replace('/', '_'));
        foreach ((string name, string content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
            File.WriteAllText(Path.Combine(folder, name), content);
            Serve(prefix + name, content);
        }
        Serve(prefix + "build.meta", new TreeFile(new DirectoryInfo(folder)).ToString());
    }

    /// <summary>An installed game as getVersion would find it with Decrypt's keys: its folder, the saLoc folder and the exe.</summary>
    public void Install(string game, string exe, string script = "#!/bin/sh\n")
    {
        Directory.CreateDirectory(Path.Combine(GamePath(game), exe));
        File.WriteAllText(Path.Combine(GamePath(game), exe + ".exe"), script);
        File.SetUnixFileMode(Path.Combine(GamePath(game), exe + ".exe"), (UnixFileMode)0x1ED);
    }

    /// <summary>Sets the installed version as getVersion would read it with a key, once the online data is there.</summary>
    public void InstalledVersion(string version)
    {
        // Waits for the online check and five more frames, then overwrites currentVersion and lets
        // SetStateWithOnlineData work out the state from it, such as Obsolete or Updated.
        Until(() => Updater.checkDone, what: "online data for the game");
        Frames(5);
        Updater.currentVersion = Version.CreateFromFullNumber(version);
        Updater.SetStateWithOnlineData();
    }

    /// <summary>Runs the start program as a process with these launch parameters and typed commands; its output.</summary>
    public string RunLauncher(string args, string input)
    {
        // The test output folder, minus paths containing "unity3d", is copied to dir/launcher and
        // run with dotnet as a separate process. File.Copy does not overwrite, so each harness can
        // run this only once.
        string bin = Path.Combine(dir, "launcher");
        foreach (string f in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories).Where(f => !f.Contains("unity3d")))
        {
            string to = Path.Combine(bin, Path.GetRelativePath(AppContext.BaseDirectory, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(bin, "Launcher.dll") + " " + args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        // The child process gets the local sheets URL, config folder and home through environment
        // variables, since it shares no statics with the test.
        start.Environment["RENTAVEX_SHEETS_URL"] = url + "/d/";
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
        start.Environment["HOME"] = dir;
        using Process p = Process.Start(start);
        p.StandardInput.Write(input);
        // Closing stdin marks the end of the typed commands. Reading all output before WaitForExit
        // keeps a full pipe from stalling the child.
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000), "the launcher did not end");
        return output;
    }

    /// <summary>
    /// Builds a zip in memory with one text entry per pair, such as ("IFSCL/data.bin", "data"), and
    /// returns its bytes.
    /// </summary>
    public static byte[] Zip(params (string name, string content)[] files)
    {
        MemoryStream ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and dispose is
        // what writes the central directory, so ToArray comes after the using block. Each entry's
        // writer is closed before the next entry is created, because create mode allows only one
        // open entry at a time.
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach ((string name, string content) in files)
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(content);
        return ms.ToArray();
    }

    public void Dispose()
    {
        PlayerLoop.Shutdown();
        Console.SetOut(console);
        if (listener.IsListening) listener.Stop();
        // An IOException, for instance from a file still held open, leaves the folder in place
        // rather than failing the test; other exceptions still surface.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}
