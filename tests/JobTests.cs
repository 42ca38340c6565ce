using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        h.Until(() => h.Updater.state == UpdaterManager.State.Uninstalled, what: "IFSCL uninstalled");
        h.Until(() => OnlineData.Get(Game.IFSCL).versionIconSpr != null, what: "version icon");
        Assert.Equal(RentavexVersionManager.State.Updated, RentavexVersionManager.instance.state);
    }

    [Fact]
    public void Job02_MaintenanceModeAndNoConnexion()
    {
        using (Harness h = new Harness())
        {
            h.ServeSheets(mode: "2");
            h.Start();
            h.Until(() => h.Updater.state == UpdaterManager.State.MaintenanceMode, what: "maintenance");
            Assert.Equal(RentavexVersionManager.State.MaintenanceMode, RentavexVersionManager.instance.state);
        }
        using (Harness h = new Harness(server: false))
        {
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
    public void Job04_SwitchGame()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Serve("/ifscl.zip", Harness.Zip(("IFSCL.exe", "game")));
        h.Start();
        h.Frames(2);
        h.Click("LyokoConquerors");
        Assert.Equal(Game.LyokoConquerors, h.Updater.game);
        Assert.Equal("LyokoConquerors", PlayerPrefs.GetString("LastActiveGame"));
        h.Key("F3");
        Assert.Equal(Game.IFSCL, h.Updater.game);
        h.Until(() => h.Active("InstallButton"), what: "install button");
        h.Click("InstallButton");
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
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Serve("/ifscl.zip", Harness.Zip(("IFSCL.exe", "game"), ("IFSCL/data.bin", "data"), ("Old/obsolete.bin", "old"), ("FilesToRemoveOnPatch.txt", "Old/obsolete.bin\n")));
        h.Start();
        h.Until(() => h.Active("InstallButton"), what: "install button");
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
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Serve("/ifscl.zip", "this is not a zip");
        h.Start();
        h.Until(() => h.Active("InstallButton"), what: "install button");
        h.Click("InstallButton");
        h.Until(() => h.Updater.state == UpdaterManager.State.Error, what: "error");
        Assert.Equal(Localization.getUpdaterManager("errInvalidFile"), h.Updater.errorCode);
        Assert.DoesNotContain("NOTFOUND", h.Updater.errorCode);
    }

    static readonly (string, string)[] lcBuild1 = { ("LC.exe", "game v1"), ("LC/level.bin", "level v1"), ("LC/removed.bin", "removed in v2") };
    static readonly (string, string)[] lcBuild2 = { ("LC.exe", "game v1"), ("LC/level.bin", "level v2") };

    // Installs build 1 of Lyoko Conquerors (a files build), then offers build 2 as an update
    static void InstallFilesBuildThenOfferUpdate(Harness h)
    {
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
        h.Until(() => File.ReadAllText(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "level.bin")) == "level v2", what: "build 2");
        h.Until(() => h.Updater.canClose == 0, what: "end of the update");
        Assert.False(File.Exists(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "removed.bin")));
        Assert.Equal(0, h.Requested("GET /lc2/LC.exe"));
        Assert.Contains("level.bin", File.ReadAllText(Path.Combine(h.GamePath("LyokoConquerors"), "build.meta")));
        Assert.False(Directory.Exists(h.GamePath("LyokoConquerors") + "_old"));
    }

    [Fact]
    public void Job07_CancelADownloadRestoresThePreviousFiles()
    {
        using Harness h = new Harness();
        InstallFilesBuildThenOfferUpdate(h);
        h.delays["/lc2/LC/level.bin"] = 3000;
        h.Click("UpdateButton");
        h.Until(() => h.Updater.downloadUWR != null && !h.Updater.downloadUWR.isDone, what: "download running");
        while (!h.Active("CancelButton")) h.Click("Next");
        h.Click("CancelButton");
        h.Click("yes");
        h.Until(() => h.Updater.canClose == 0, what: "cancelled");
        Assert.Equal("level v1", File.ReadAllText(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "level.bin")));
        Assert.True(File.Exists(Path.Combine(h.GamePath("LyokoConquerors"), "LC", "removed.bin")));
        Assert.False(Directory.Exists(h.GamePath("LyokoConquerors") + "_old"));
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
        h.Install("IFSCL", "IFSCL", "#!/bin/sh\necho played > '" + mark + "'\n");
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
        h.Serve(Harness.knownIssuesPath, "ID,game,builds,type,descr_en,descr_fr\r\n1,IFSCL,win/3.6.1.0,Crash,The game crashes in the desert,Le jeu plante");
        h.Install("IFSCL", "IFSCL");
        h.Start();
        h.Until(() => OnlineData.Get(Game.IFSCL)?.knownIssues.Get(new Version(3, 6, 1)) != null, what: "known issues");
        h.InstalledVersion("3.6.1.0");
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
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl/");
        h.Install("IFSCL", "IFSCL");
        h.Start();
        h.InstalledVersion("3.6.1.0");
        Assert.True(h.Active("UninstallButton"));
        Assert.False(h.Active("InstallButton") || h.Active("UpdateButton") || h.Active("ReinstallButton"));
        h.Click("Next");
        Assert.True(h.Active("RepairButton"));
        h.Click("Previous");
        Assert.True(h.Active("UninstallButton"));
        h.InstalledVersion("3.0.0.0");
        Assert.True(h.Active("UpdateButton"));
        h.Click("Next");
        Assert.True(h.Active("UninstallButton"));
    }
}
