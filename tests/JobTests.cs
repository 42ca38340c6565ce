/*
 * Drives the launcher end to end with one fact per feature, each owning a Harness in a using so
 * the server, console and folder are released even when an assertion fails. A test decides what
 * the local server returns, starts the scene, waits with Until for a state or a visible object,
 * then clicks, presses keys or types. It checks the managers' state, the files under the game
 * folder, the captured log or the screen dump. Helpers install and update games in stages, and
 * CancelFromTheCarrousel is shared by the zip, files and custom-build cancels. Two facts run the
 * launcher as a child process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>One test a job of ../shared/JOBS.md (the number is the job's).</summary>
public class JobTests
{
    [Fact]
    public void Job02_OnlineDataFromTheSheets()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", lc: "0.9.0.0", ifsclURL: h.url + "/ifscl.zip", lcURL: h.url + "/lc/build.meta");
        h.Start();
        h.Until(() => OnlineDataRetriever.state == OnlineDataRetriever.State.Obtained, what: "online data");
        Assert.Equal(Version.CreateFromNumbers(3, 6, 1, 0), OnlineData.Get(Game.IFSCL).curVerNum);
        Assert.Equal(h.url + "/lc/build.meta", OnlineData.Get(Game.LyokoConquerors).URL);
        Assert.Equal(Version.CreateFromNumbers(1, 4, 2, 17), OnlineData.Get(Game.Nothing).curVerNum);
        // IFSCL is offered but nothing is installed under its game folder, so the state becomes
        // Uninstalled.
        h.Until(() => h.Updater.state == UpdaterManager.State.Uninstalled, what: "IFSCL uninstalled");
        h.Until(() => OnlineData.Get(Game.IFSCL).versionIconSpr != null, what: "version icon");
        Assert.Equal(RentavexVersionManager.State.Updated, RentavexVersionManager.instance.state);
    }

    [Fact]
    public void Job02_MaintenanceModeAndNoConnexion()
    {
        using (Harness h = new Harness())
        {
            // Mode "2" in the mode sheet puts both the game updater and the launcher's version
            // manager in MaintenanceMode.
            h.ServeSheets(mode: "2");
            h.Start();
            h.Until(() => h.Updater.state == UpdaterManager.State.MaintenanceMode, what: "maintenance");
            Assert.Equal(RentavexVersionManager.State.MaintenanceMode, RentavexVersionManager.instance.state);
        }
        using (Harness h = new Harness(server: false))
        {
            // Without a server the fetch fails. The refresh button stays hidden for at least the
            // first five frames and must appear within 8 seconds.
            h.Start();
            h.Until(() => h.Updater.state == UpdaterManager.State.NoConnexion, what: "no connexion");
            h.Frames(5);
            Assert.False(h.Active("RefreshButton"));
            h.Until(() => h.Active("RefreshButton"), 8, "refresh button");
            Assert.Contains("RefreshButtonText: \"Refresh\"", h.Screen());
        }
    }

    [Fact]
    public void Job03_LauncherSelfUpdate()
    {
        using (Harness h = new Harness())
        {
            h.ServeSheets(rentavex: "1.5.0.0");
            h.Serve("/setup.exe", "the new setup");
            h.Start();
            h.Until(() => h.Active("SelfUpdater"), what: "self-updater popup");
            Assert.Equal(RentavexVersionManager.State.Obsolete, RentavexVersionManager.instance.state);
            Assert.Contains("1.5.0", h.Screen());
            h.Click("UpdaterDownload");
            h.Until(() => RentavexVersionManager.instance.state == RentavexVersionManager.State.Downloaded, what: "setup downloaded");
            Assert.Equal("the new setup", File.ReadAllText(Path.Combine(h.dir, "app", "setup.exe")));
            Assert.True(h.Active("UpdaterInstall"));
        }
        using (Harness h = new Harness())
        {
            h.ServeSheets(rentavex: "1.5.0.0", earliest: "1.5.0.0", ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
            h.Start();
            h.Until(() => RentavexVersionManager.instance.state == RentavexVersionManager.State.Unsupported, what: "unsupported");
            h.Until(() => h.Updater.state == UpdaterManager.State.KLUnsupported, what: "games unsupported");
            Assert.True(h.Active("SelfUpdater"));
        }
    }

    [Fact]
    public void Job03_FailedSetupDownload()
    {
        using Harness h = new Harness();
        h.ServeSheets(rentavex: "2.0.0.0", earliest: "1.9.0.0");
        h.Start();
        h.Until(() => h.Active("UpdaterDownload"), what: "download offered");
        h.Click("UpdaterDownload");
        h.Until(() => RentavexVersionManager.instance.state == RentavexVersionManager.State.Error, what: "error");
        h.Frames(2);
        Assert.Contains("HTTP 404", h.Screen());
        Assert.False(h.Active("UpdaterDownload"));
        // The 404 must reach the screen as a message and not as a logged exception.
        Assert.DoesNotContain("Exception", h.output.ToString());
        h.Key("F5");
        h.Until(() => h.Active("UpdaterDownload"), what: "download offered again");
        Assert.Equal(RentavexVersionManager.State.Unsupported, RentavexVersionManager.instance.state);
    }

    [Fact]
    public void Job04_SwitchGame()
    {
        using Harness h = new Harness();
        h.StartWithIFSCLOffered(Harness.Zip(("IFSCL.exe", "game")));
        // Clicking a tab switches Updater.game at once and stores the choice in LastActiveGame; F3
        // brings IFSCL back.
        h.Click("LyokoConquerors");
        Assert.Equal(Game.LyokoConquerors, h.Updater.game);
        Assert.Equal("LyokoConquerors", PlayerPrefs.GetString("LastActiveGame"));
        h.Key("F3");
        Assert.Equal(Game.IFSCL, h.Updater.game);
        h.Until(() => h.Active("InstallButton"), what: "install button");
        h.Click("InstallButton");
        // Once a download runs, the switch is refused: the click on the other tab is logged as not
        // clickable and F3 leaves IFSCL selected.
        Assert.Equal(UpdaterManager.State.Downloading, h.Updater.state);
        h.Click("LyokoConquerors");
        h.Key("F3");
        Assert.Equal(Game.IFSCL, h.Updater.game);
        Assert.Contains("cannot be clicked", h.Tail());
    }

    [Fact]
    public void Job05_InstallZipBuild()
    {
        using Harness h = new Harness();
        // FilesToRemoveOnPatch.txt lists Old/obsolete.bin, which must be gone afterwards along
        // with its now-empty Old folder and the list file itself. The downloaded zip and the _old
        // copy must not remain beside the game folder.
        h.StartWithIFSCLOffered(Harness.Zip(("IFSCL.exe", "game"), ("IFSCL/data.bin", "data"), ("Old/obsolete.bin", "old"), ("FilesToRemoveOnPatch.txt", "Old/obsolete.bin\n")));
        h.Click("InstallButton");
        h.Until(() => File.Exists(Path.Combine(h.GamePath("IFSCL"), "IFSCL.exe")) && !h.Updater.installationLaunched, what: "installation");
        Assert.Equal("data", File.ReadAllText(Path.Combine(h.GamePath("IFSCL"), "IFSCL", "data.bin")));
        Assert.False(Directory.Exists(Path.Combine(h.GamePath("IFSCL"), "Old")));
        Assert.False(File.Exists(Path.Combine(h.GamePath("IFSCL"), "FilesToRemoveOnPatch.txt")));
        Assert.False(File.Exists(h.GamePath("IFSCL") + ".zip"));
        Assert.False(Directory.Exists(h.GamePath("IFSCL") + "_old"));

    }

    [Fact]
    public void Job05_NotAZipEndsInError()
    {
        using Harness h = new Harness();
        // Text bytes served as the zip make the install fail with the errInvalidFile message, and
        // the error code must not contain NOTFOUND.
        h.StartWithIFSCLOffered(System.Text.Encoding.UTF8.GetBytes("this is not a zip"));
        h.Click("InstallButton");
        h.Until(() => h.Updater.state == UpdaterManager.State.Error, what: "error");
        Assert.Equal(Localization.getUpdaterManager("errInvalidFile"), h.Updater.errorCode);
        Assert.DoesNotContain("NOTFOUND", h.Updater.errorCode);
    }

    // An installed IFSCL 3.0.0.0 offered 3.6.1.0 as this zip build: Update moves the game folder aside to install it
    static void UpdateInstalledIFSCLWith(Harness h, byte[] zip)
    {
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Serve("/ifscl.zip", zip);
        h.Install("IFSCL", "IFSCL");
        h.Start();
        h.InstalledVersion("3.0.0.0");
        h.Click("UpdateButton");
    }

    [Fact]
    public void Job05_PasswordZipKeepsTheInstalledGame()
    {
        using Harness h = new Harness();
        // The password zip is written with DotNetZip (Ionic.Zip), which can encrypt entries;
        // Harness.Zip cannot.
        MemoryStream zip = new MemoryStream();
        using (Ionic.Zip.ZipFile z = new Ionic.Zip.ZipFile { Password = "secret" })
        {
            z.AddEntry("IFSCL.exe", "new game");
            z.Save(zip);
        }
        UpdateInstalledIFSCLWith(h, zip.ToArray());
        h.Until(() => h.Updater.state == UpdaterManager.State.Error, what: "error");
        Assert.Contains("password-protected", h.Screen());
        // After the error the installed script must still hold its original text, so the
        // moved-aside folder was put back.
        Assert.Equal("#!/bin/sh\n", File.ReadAllText(Path.Combine(h.GamePath("IFSCL"), "IFSCL.exe")));
        Assert.False(h.Updater.installationLaunched);
    }

    [Fact]
    public void Job05_CancelInstallationRestoresTheGame()
    {
        using Harness h = new Harness();
        // 5000 data entries before IFSCL.exe keep the extraction running long enough to cancel it
        // midway.
        UpdateInstalledIFSCLWith(h, Harness.Zip(Enumerable.Range(0, 5000).Select(i => ("Data/" + i, "data")).Append(("IFSCL.exe", "new game")).ToArray()));
        // canClose 2 with a positive percentage is taken as the extraction being under way.
        h.Until(() => h.Updater.canClose == 2 && h.Updater.downloadPercentage > 0, what: "extraction");
        CancelFromTheCarrousel(h);
        Thread.Sleep(1000); // an extraction left running would write the new IFSCL.exe last
        Assert.Equal("#!/bin/sh\n", File.ReadAllText(Path.Combine(h.GamePath("IFSCL"), "IFSCL.exe")));
        Assert.False(Directory.Exists(h.GamePath("IFSCL") + "_old"));
        Assert.False(h.Updater.installationLaunched);
    }

    /// <summary>
    /// Build 1 has three files. Build 2 keeps LC.exe with the same content, changes level.bin and
    /// drops removed.bin, so an update has one file to fetch and one to delete.
    /// </summary>
    static readonly (string, string)[] lcBuild1 = { ("LC.exe", "game v1"), ("LC/level.bin", "level v1"), ("LC/removed.bin", "removed in v2") };
    static readonly (string, string)[] lcBuild2 = { ("LC.exe", "game v1"), ("LC/level.bin", "level v2") };

    // Installs build 1 of Lyoko Conquerors (a files build), then offers build 2 as an update
    static void InstallFilesBuildThenOfferUpdate(Harness h)
    {
        // Build 1 is installed from /lc1/ first. The sheet then switches to build 2 at /lc2/, and
        // F5 after the download ends makes the launcher fetch it again.
        h.ServeSheets(lc: "1.0.0.0", lcURL: h.url + "/lc1/build.meta");
        h.ServeFilesBuild("/lc1/", lcBuild1);
        h.ServeFilesBuild("/lc2/", lcBuild2);
        h.Start();
        h.Click("LyokoConquerors");
        h.Until(() => h.Active("InstallButton"), what: "install button");
        h.Click("InstallButton");
        h.Until(() => File.Exists(Path.Combine(h.GamePath("LyokoConquerors"), "build.meta")), what: "build 1");
        Assert.Equal("level v1", File.ReadAllText(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "level.bin")));

        h.ServeSheets(lc: "2.0.0.0", lcURL: h.url + "/lc2/build.meta");
        h.Until(() => h.Updater.canClose == 0, what: "end of the download");
        h.Key("F5");
        // The wait needs both the new version number and build 2's downloadMeta, or the update
        // would still compare against build 1.
        h.Until(() => h.Updater.onlineData != null && h.Updater.onlineData.curVerNum == new Version(2) && h.Updater.onlineData.downloadMeta != null, what: "build 2 online");
        h.InstalledVersion("1.0.0.0");
        Assert.Equal(UpdaterManager.State.Obsolete, h.Updater.state);
    }

    [Fact]
    public void Job06_FilesBuildInstallThenUpdate()
    {
        using Harness h = new Harness();
        InstallFilesBuildThenOfferUpdate(h);
        h.Click("UpdateButton");
        h.Until(() => h.Updater.canClose == 0, what: "end of the update");
        Assert.Equal("level v2", File.ReadAllText(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "level.bin")));
        Assert.False(File.Exists(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "removed.bin")));
        // LC.exe has the same content in both builds, so /lc2/LC.exe is never requested; only
        // changed files are downloaded.
        Assert.Equal(0, h.Requested("GET /lc2/LC.exe"));
        Assert.Contains("level.bin", File.ReadAllText(Path.Combine(h.GamePath("LyokoConquerors"), "build.meta")));
        Assert.False(Directory.Exists(h.GamePath("LyokoConquerors") + "_old"));
    }

    [Fact]
    public void Job06_ConnexionLostRestoresThePreviousFiles()
    {
        using Harness h = new Harness();
        InstallFilesBuildThenOfferUpdate(h);
        // A 3000 ms hold on level.bin sends its first byte and then stalls, so the server can be
        // stopped while that download is running.
        h.delays["/lc2/LC/level.bin"] = 3000;
        h.Click("UpdateButton");
        h.Until(() => h.Updater.downloadUWR != null && !h.Updater.downloadUWR.isDone && h.Updater.downloadUWR.downloadedBytes > 0, what: "download running");
        h.StopServer();
        h.Until(() => h.Updater.state == UpdaterManager.State.NoConnexion, what: "connexion lost");
        // After the lost connection, build 1's level.bin and the removed.bin that build 2 drops
        // must both be back.
        Assert.Equal("level v1", File.ReadAllText(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "level.bin")));
        Assert.True(File.Exists(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "removed.bin")));
    }

    [Fact]
    public void Job07_CancelADownloadRestoresThePreviousFiles()
    {
        using Harness h = new Harness();
        InstallFilesBuildThenOfferUpdate(h);
        // The same hold keeps the download open until the cancel is confirmed, and the old files
        // and no _old folder must remain afterwards.
        h.delays["/lc2/LC/level.bin"] = 3000;
        h.Click("UpdateButton");
        h.Until(() => h.Updater.downloadUWR != null && !h.Updater.downloadUWR.isDone, what: "download running");
        CancelFromTheCarrousel(h);
        Assert.Equal("level v1", File.ReadAllText(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "level.bin")));
        Assert.True(File.Exists(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "removed.bin")));
        Assert.False(Directory.Exists(h.GamePath("LyokoConquerors") + "_old"));
    }

    // Steps the carrousel to the Cancel button and confirms
    static void CancelFromTheCarrousel(Harness h)
    {
        // Each poll clicks Next only while Cancel is hidden, so the carrousel stops on the Cancel
        // button; "yes" then confirms the dialog.
        h.Until(() => { if (!h.Active("CancelButton")) h.Click("Next"); return h.Active("CancelButton"); }, what: "cancel button");
        h.Click("CancelButton");
        h.Click("yes");
        h.Until(() => h.Updater.canClose == 0, what: "cancelled");
    }

    [Fact]
    public void Job08_Uninstall()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Install("IFSCL", "IFSCL");
        h.Start();
        h.InstalledVersion("3.6.1.0");
        Assert.Equal(UpdaterManager.State.Updated, h.Updater.state);
        h.Click("UninstallButton");
        // Uninstall first opens a confirmation dialog; the folder goes only after its uninstall
        // button is clicked.
        Assert.Contains("DialogTitle: \"UNINSTALL", h.Screen());
        h.Click("uninstall");
        h.Until(() => !Directory.Exists(h.GamePath("IFSCL")), what: "game folder removed");
    }

    [Fact]
    public void Job09_PlayThenClose()
    {
        using Harness h = new Harness();
        string mark = Path.Combine(h.dir, "played");
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        // The installed script writes the marker file, which proves the launcher really started
        // the game.
        h.Install("IFSCL", "IFSCL", "#!/bin/sh\necho played > '" + mark + "'\n");
        // CloseAfterPlay 1 makes the launcher quit once the game has started.
        PlayerPrefs.SetInt("CloseAfterPlay", 1);
        h.Start();
        h.Until(() => h.Active("PlayButton"), what: "play button");
        h.Click("PlayButton");
        h.Until(() => File.Exists(mark), what: "the game started");
        Assert.True(Application.isQuitting);
    }

    [Fact]
    public void Job11_KnownIssuesOfTheInstalledVersion()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Serve(Harness.knownIssuesPath, "ID,game,builds,type,descr_en,descr_fr\r\n1,IFSCL,win/3.6.1.0,Crash,The game crashes in the desert,Le jeu plante\r\n");
        h.Install("IFSCL", "IFSCL");
        h.Start();
        // The lookup must succeed without any exception in the log before the installed version is
        // set.
        h.Until(() => OnlineData.Get(Game.IFSCL)?.knownIssues.Get(new Version(3, 6, 1)) != null, what: "known issues");
        Assert.DoesNotContain("Exception", h.output.ToString());
        h.InstalledVersion("3.6.1.0");
        // The button's label comes from the localized text for the Crash type.
        Assert.Contains("KnownIssuesButtonText: \"" + Localization.getPopup("knownIssues_buttonCrash"), h.Screen());
        h.Click("KnownIssuesButton");
        Assert.Contains("The game crashes in the desert", h.Screen());
        h.Click("knownIssues_changelog");
        Assert.Contains("Application.OpenURL: https://changelog.example/ifscl", h.Tail());
    }

    [Fact]
    public void Job12_OptionsCarrousel()
    {
        using Harness h = new Harness();
        // The game URL ends in a folder path that is not served; the test only needs the options
        // carrousel.
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl/");
        h.Install("IFSCL", "IFSCL");
        h.Start();
        h.InstalledVersion("3.6.1.0");
        // With the version up to date, the first page shows Uninstall only, Next leads to Repair
        // and Previous returns.
        Assert.True(h.Active("UninstallButton"));
        Assert.False(h.Active("InstallButton") || h.Active("UpdateButton") || h.Active("ReinstallButton"));
        h.Click("Next");
        Assert.True(h.Active("RepairButton"));
        h.Click("Previous");
        Assert.True(h.Active("UninstallButton"));
        // With an older version, Update takes the first place and Next then shows Uninstall.
        h.InstalledVersion("3.0.0.0");
        Assert.True(h.Active("UpdateButton"));
        h.Click("Next");
        Assert.True(h.Active("UninstallButton"));
    }

    [Fact]
    public void Job01_StartWithLaunchParameters()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", lc: "1.0.0.0", ifsclURL: h.url + "/ifscl.zip", lcURL: h.url + "/lc.zip");
        h.Serve("/lc.zip", Harness.Zip(("LC.exe", "game")));
        // The launch parameters select LyokoConquerors and start its download with no click; the
        // typed script waits 3 seconds and then dumps the screen.
        string output = h.RunLauncher("--game=LyokoConquerors --auto-dl", "wait 3\nshow\n");
        Assert.Contains("Launch parameter: game: LyokoConquerors", output);
        Assert.Contains("user32: window at 553,305 size 815x470", output);
        Assert.Contains("Title: \"Rentavex Launcher v.1.4.2\"", output);
        Assert.Contains("LyokoConquerors: image tab", output);
        // The automatic download must fetch lc.zip exactly once.
        Assert.Equal(1, h.Requested("GET /lc.zip"));
    }

    [Fact]
    public void Job13_Dialogs()
    {
        using Harness h = new Harness();
        h.ServeSheets();
        h.Start();
        h.Frames(2);
        bool done = false;
        UnityEngine.Events.UnityAction action = () => done = true;
        (DialogPopup.Type type, string info, string[] buttons)[] dialogs =
        {
            (DialogPopup.Type.QuitDownload, "", new[] { "quit", "cancel" }),
            (DialogPopup.Type.Uninstall, "", new[] { "uninstall", "cancel" }),
            (DialogPopup.Type.CancelDownload, "", new[] { "yes", "no" }),
            (DialogPopup.Type.InstallFinish, "", new[] { "cancel" }),
            (DialogPopup.Type.UninstallFinish, "", new[] { "cancel" }),
            (DialogPopup.Type.WaitCloseGame, "", new[] { "cancel" }),
            (DialogPopup.Type.NoWritePerms, "", new[] { "cancel" }),
            (DialogPopup.Type.NoWritePermsRelaunch, "", new[] { "noWritePermsLaunchAdmin", "cancel" }),
            (DialogPopup.Type.NoFreeSpaceInstall, "10\n5\n5\nDisk", new string[0]),
            (DialogPopup.Type.Info, "downloadIncomplete", new[] { "ok" }),
            (DialogPopup.Type.CrashedInstall, "", new string[0]),
        };
        foreach ((DialogPopup.Type type, string info, string[] buttons) in dialogs)
        {
            PopupsManager.Dialog.Show(type, info, action);
            h.Frames(1);
            // Only WaitCloseGame and Info may show no title.
            Assert.True(PopupsManager.Dialog.title.gameObject.activeSelf || type == DialogPopup.Type.WaitCloseGame || type == DialogPopup.Type.Info, type + " has no title");
            Assert.NotEqual("", PopupsManager.Dialog.descr.text);
            Assert.DoesNotContain("NOTFOUND", h.Screen());
            Assert.Equal(buttons, PopupsManager.Dialog.buttonsContainer.Cast<Transform>().Where(b => b.gameObject.activeSelf).Select(b => b.name));
            if (info.EndsWith("Disk")) Assert.Contains("Disk", PopupsManager.Dialog.descr.text);
            PopupsManager.Dialog.Cancel();
        }

        PopupsManager.Dialog.Show(DialogPopup.Type.Uninstall, action);
        // Enter confirms the Uninstall dialog, runs the action and leaves no popup open.
        h.Key("Enter");
        Assert.True(done);
        Assert.False(PopupsManager.AnyPopupOpen());
        PopupsManager.Dialog.Show(DialogPopup.Type.WaitCloseGame, "");
        // Escape must not close WaitCloseGame but does close an Info dialog.
        h.Key("Escape");
        Assert.True(h.Active("Dialog"));
        PopupsManager.Dialog.Show(DialogPopup.Type.Info, "downloadIncomplete");
        h.Key("Escape");
        Assert.False(h.Active("Dialog"));
    }

    [Fact]
    public void Job14_Languages()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Start();
        h.Until(() => h.Active("InstallButton"), what: "install button");
        // The French check uses Localization's own "fr" strings, so it holds whatever the
        // translations are.
        Assert.Contains("\"Install\"", h.Screen());
        h.Click("LanguagesButton");
        h.Click("fr");
        Assert.False(h.Active("Languages"));
        Assert.Equal("fr", PlayerPrefs.GetString("Language"));
        Assert.Contains("\"" + Localization.getUpdaterManager("install", "fr") + "\"", h.Screen());
        Assert.Contains(Localization.getGeneric("IFSCL_uninst_descr", "fr").Substring(0, 20), h.Screen());
    }

    [Fact]
    public void Job15_DiscordRichPresence()
    {
        using Harness h = new Harness();
        string fake = Path.Combine(h.dir, "Discord");
        // A copy of /bin/sleep named Discord runs for 30 seconds as a process with that name;
        // finally kills it even when an assertion fails.
        File.Copy("/bin/sleep", fake);
        using Process discord = Process.Start(fake, "30");
        try
        {
            // With both of these display options at 0, displayRentavexUpdates must be false.
            PlayerPrefs.SetInt("DRPC_dispPlay", 0);
            PlayerPrefs.SetInt("DRPC_dispKolUp", 0);
            h.StartWithIFSCLOffered(Harness.Zip(("IFSCL.exe", "game")));
            h.Click("InstallButton");
            h.Frames(3);
            // During the download the description names the game and version, and the small
            // picture text holds a percentage.
            Assert.Contains("IFSCL 3.6.1", DiscordRichPresence.instance.description);
            Assert.Contains("%", DiscordRichPresence.instance.smallPicInfo);
            h.Until(() => h.Tail().Contains("Discord: activity \"" + DiscordRichPresence.instance.description), what: "activity sent");
            Assert.False(DiscordRichPresence.instance.displayRentavexUpdates);

            // Turning rich presence off must also clear both download display flags and store 0
            // for DRPC_show and DRPC_dispDown.
            DiscordRichPresence.instance.showRichPresence = false;
            Assert.False(DiscordRichPresence.instance.displayDownloads || DiscordRichPresence.instance.displayDownloadInfo);
            Assert.Equal((0, 0), (PlayerPrefs.GetInt("DRPC_show"), PlayerPrefs.GetInt("DRPC_dispDown")));
        }
        finally
        {
            discord.Kill();
        }
    }

    [Fact]
    public void Job16_LogSavedAndCopiedByKeySequences()
    {
        using Harness h = new Harness();
        h.ServeSheets();
        h.Start();
        h.Frames(2);
        // The logged error contains HTML, so the saved HTML log must show it escaped.
        UnityEngine.Debug.LogError("Server said: <h1>502 Bad Gateway</h1>");
        // This key sequence saves the log to RentavexLog.html in the log folder; the second
        // sequence below copies the log to the clipboard.
        foreach (string k in "UpArrow UpArrow DownArrow DownArrow LeftArrow RightArrow LeftArrow RightArrow B A".Split(' ')) h.Key(k);
        Assert.Contains("Launcher resolution set to: 815x470", File.ReadAllText(Path.Combine(h.dir, "RentavexLog.html")));
        Assert.Contains("Server said: &lt;h1&gt;502", File.ReadAllText(Path.Combine(h.dir, "RentavexLog.html")));
        Assert.Contains("LOG SAVED", h.Screen());
        foreach (string k in "LeftArrow LeftArrow RightArrow RightArrow UpArrow DownArrow UpArrow DownArrow A B".Split(' ')) h.Key(k);
        Assert.Contains("Launcher resolution set to: 815x470", GUIUtility.systemCopyBuffer);
        Assert.Contains("LOG COPIED", h.Screen());
    }

    [Fact]
    public void Job17_RefreshFetchesTheSheetsAgain()
    {
        using Harness h = new Harness();
        h.ServeSheets();
        h.Start();
        h.Until(() => h.Updater.checkDone, what: "online data");
        // The first pass fetches the versions sheet once, and F5 must fetch it a second time.
        Assert.Equal(1, h.Requested("GET " + Harness.versionsPath));
        h.Key("F5");
        h.Until(() => h.Requested("GET " + Harness.versionsPath) == 2, what: "second fetch");
    }

    [Fact]
    public void Job18_TaskbarProgress()
    {
        using Harness h = new Harness();
        // Holding the zip for 1500 ms keeps the download running while the taskbar progress is
        // read; only output after the click counts.
        h.delays["/ifscl.zip"] = 1500;
        h.StartWithIFSCLOffered(System.Text.Encoding.UTF8.GetBytes("not a zip, but it takes a while"));
        int start = h.output.ToString().Length;
        h.Click("InstallButton");
        h.Frames(2);
        Assert.Contains("Taskbar: Normal 5/100", h.output.ToString().Substring(start));
        Assert.Contains("Taskbar: overlay IFSCL", h.output.ToString().Substring(start));
        // The served text is not a zip, so the run ends in Error and the taskbar must report it
        // too.
        h.Until(() => h.Updater.state == UpdaterManager.State.Error, what: "error");
        Assert.Contains("Taskbar: Error", h.output.ToString().Substring(start));
    }

    [Fact]
    public void Job19_CloseMinimizeAndDrag()
    {
        using Harness h = new Harness();
        h.StartWithIFSCLOffered(Harness.Zip(("IFSCL.exe", "game")));
        h.Click("InstallButton");
        // Closing during a download asks first; only the quit button actually quits.
        h.Click("CloseButton");
        Assert.False(Application.isQuitting);
        Assert.Contains(Localization.getPopup("quitDownloadingMSG"), h.Screen());
        h.Click("quit");
        Assert.True(Application.isQuitting);

        // The child launcher receives a minimize click, then a drag from 100,100 to 300,200 sent
        // to the Managers object.
        string output = h.RunLauncher("", "wait 1\nclick MinimizeButton\nmouse 100 100\nsend Managers InitDrag\nmouse 300 200\nsend Managers DragWindow\n");
        Assert.Contains("user32: window minimized", output);
        Assert.Contains("user32: window at 653,255 size 815x470", output);
    }

    [Fact]
    public void Job20_CustomBuild()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Serve("/custom.zip", Harness.Zip(("IFSCL.exe", "custom game")));
        h.Start();
        h.Until(() => h.Updater.checkDone, what: "online data");
        // Ctrl+Alt+C opens Settings, where the typed custom URL replaces the offered build.
        h.Key("LeftCtrl", "LeftAlt", "C");
        Assert.True(h.Active("Settings"));
        HostConsole.Execute("type CustomBuildUrl " + h.url + "/custom.zip");
        h.Click("CustomBuildConfirm");
        // Confirming sets the version to Version.Custom and installs the zip without any further
        // click.
        Assert.Equal(Version.Custom, h.Updater.onlineData.curVerNum);
        h.Until(() => File.Exists(Path.Combine(h.GamePath("IFSCL"), "IFSCL.exe")) && !h.Updater.installationLaunched, what: "custom build installed");
        Assert.Equal("custom game", File.ReadAllText(Path.Combine(h.GamePath("IFSCL"), "IFSCL.exe")));
    }

    [Fact]
    public void Job20_CancelledCustomBuildLeavesTheSheetsVersion()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Serve("/custom.zip", Harness.Zip(("IFSCL.exe", "custom game")));
        // A 3000 ms hold keeps the custom download running long enough to cancel it.
        h.delays["/custom.zip"] = 3000;
        h.Start();
        h.Until(() => h.Active("InstallButton"), what: "install button");
        h.Key("LeftCtrl", "LeftAlt", "C");
        HostConsole.Execute("type CustomBuildUrl " + h.url + "/custom.zip");
        h.Click("CustomBuildConfirm");
        CancelFromTheCarrousel(h);
        h.Until(() => h.Active("InstallButton"), what: "install button");
        // After the cancel, the sheet's version and URL must be back in the online data.
        Assert.Equal(Version.CreateFromNumbers(3, 6, 1, 0), h.Updater.onlineData.curVerNum);
        Assert.Equal(h.url + "/ifscl.zip", h.Updater.onlineData.URL);
    }

    [Fact]
    public void Job21_About()
    {
        using Harness h = new Harness();
        h.ServeSheets();
        h.Start();
        h.Frames(2);
        h.Click("AboutButton");
        Assert.Contains("Rentavex Launcher 1.4.2</b></u>\\n[ build 17 ]", h.Screen());
        Assert.Contains("DialogDescription: \"" + Localization.getPopup("about_content").Split('\n')[0], h.Screen());
    }

    [Fact]
    public void Job22_Trailer()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip", trailerList: "PLtrailer");
        h.Start();
        h.Until(() => h.Updater.checkDone, what: "online data");
        // The trailer button stays hidden until trailerPic is set. The test sets a 320x180 sprite
        // itself and raises onDataUpdate with the field name.
        Assert.False(h.Active("TrailerButton"));
        OnlineDataGame odg = OnlineData.Get(Game.IFSCL);
        odg.trailerPic = Sprite.Create(new Texture2D(320, 180) { name = "thumbnail" }, new Rect(0, 0, 320, 180), Vector2.zero);
        odg.onDataUpdate.Invoke("trailerPic");
        Assert.Contains("TrailerButton: image thumbnail", h.Screen());
        h.Click("TrailerButton");
        // The playlist link is built from the trailerList ID in the sheet.
        Assert.Contains("Application.OpenURL: https://www.youtube.com/playlist?list=PLtrailer", h.Tail());
    }

    [Fact]
    public void Job24_ChannelTipAndTagRemoved()
    {
        using Harness h = new Harness();
        h.ServeSheets();
        h.Start();
        // The channel tip is visible right after Start, and it and the channel tag are gone after
        // one frame.
        Assert.True(h.Active("ChannelTip"));
        h.Frames(1);
        Assert.False(h.Active("ChannelTip") || h.Active("ChannelTag"));
    }
}
