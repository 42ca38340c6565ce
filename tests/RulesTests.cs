/*
 * Unit tests pin down the behaviour the jobs depend on: the round trip of folder metadata through
 * its text form, update and delete sets between two metadata trees, version parsing and ordering,
 * CSV lookups with fallbacks, character rotation, presence keys and known-issue text. The later
 * tests drive the whole program through a Harness that can serve sheet data, start the program,
 * click, press keys and wait on a condition. Tests that change process-wide settings, such as TZ
 * or the current language, restore them or scope them with a using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The rules the jobs rest on.</summary>
public class RulesTests
{
    [Fact]
    public void BuildMetaWrittenFromAFolderReadsBackTheSameFiles()
    {
        // A Guid suffix gives each run its own temporary folder, so parallel or leftover runs
        // cannot collide.
        string dir = Path.Combine(Path.GetTempPath(), "rentavex-meta-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        File.WriteAllText(Path.Combine(dir, "IFSCL.exe"), "game");
        File.WriteAllText(Path.Combine(dir, "Data", "level.bin"), "level data");

        TreeFile scanned = new TreeFile(new DirectoryInfo(dir));
        TreeFile read = new TreeFile(scanned.ToString());
        // The folder is deleted before any assertion runs, so a failing assertion still leaves no
        // temporary files behind.
        Directory.Delete(dir, true);

        Assert.Equal(scanned.files.Keys.OrderBy(k => k), read.files.Keys.OrderBy(k => k));
        foreach (FileMetadata fm in scanned.files.Values)
        {
            FileMetadata back = read.files[fm.relativePath];
            Assert.Equal((fm.type, fm.bytes, fm.checksum), (back.type, back.bytes, back.checksum));
            // The written form keeps whole seconds only, as the line format tested next shows, so
            // dates are compared in UTC with a one-second tolerance.
            Assert.Equal(fm.date.ToUniversalTime(), back.date, TimeSpan.FromSeconds(1));
        }
        // The total is the sum of the file bytes: "game" is 4 bytes and "level data" is 10, which
        // gives 14.
        Assert.Equal(14, read.GetSize());
    }

    [Fact]
    public void BuildMetaLineKeepsItsTimeZone()
    {
        string sum = new string('a', 64);
        // A trailing "*" marks an executable, and a trailing "/" with no checksum marks a
        // directory.
        TreeFile meta = new TreeFile("[           4 2020-06-22 02:36:53+0200 " + sum + "]  ./a.txt*\n[           0 2020-06-22 02:36:53-0430 ]  ./data/");
        // The offset is subtracted to get UTC: 02:36:53 at +0200 reads as 00:36:53.
        Assert.Equal(new DateTime(2020, 6, 22, 0, 36, 53), meta.files["./a.txt"].date);
        Assert.Equal((FileMetadata.Type.Executable, 4L, sum), (meta.files["./a.txt"].type, meta.files["./a.txt"].bytes, meta.files["./a.txt"].checksum));
        // Subtracting a negative offset adds time: 02:36:53 at -0430 reads as 07:06:53.
        Assert.Equal(new DateTime(2020, 6, 22, 7, 6, 53), meta.files["./data"].date);
        Assert.Equal(FileMetadata.Type.Directory, meta.files["./data"].type);
        Assert.Null(meta.files["./data"].checksum);

        // written on summer time, a date reads back the same
        string tz = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Europe/Paris");
        // ClearCachedData makes the local time zone be read again from the TZ value that was just
        // set; without it the cached zone would still apply.
        TimeZoneInfo.ClearCachedData();
        try
        {
            DateTime summer = new DateTime(2020, 6, 22, 0, 36, 53, DateTimeKind.Utc);
            // A June date falls in daylight saving time in Paris, so this checks that writing and
            // reading use the offset of the date itself rather than a fixed one.
            Assert.Equal(summer, new TreeFile(new FileMetadata("./a.txt", FileMetadata.Type.Executable, summer, sum, 4).ToString()).files["./a.txt"].date);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            // The cache is cleared again so that later tests see the restored zone.
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void UpdateAndDeleteSets()
    {
        DateTime old = new DateTime(2020, 1, 1), recent = new DateTime(2021, 1, 1);
        TreeFile current = new TreeFile(new List<FileMetadata> {
            new FileMetadata(".", FileMetadata.Type.Directory, old, null, 0),
            new FileMetadata("./same", FileMetadata.Type.Executable, old, "1", 1),
            new FileMetadata("./changed", FileMetadata.Type.Executable, old, "2", 1),
            new FileMetadata("./noSum", FileMetadata.Type.Executable, old, null, 1),
            new FileMetadata("./removed", FileMetadata.Type.Executable, old, "3", 1) });
        TreeFile next = new TreeFile(new List<FileMetadata> {
            new FileMetadata(".", FileMetadata.Type.Directory, old, null, 0),
            new FileMetadata("./same", FileMetadata.Type.Executable, recent, "1", 1),
            new FileMetadata("./changed", FileMetadata.Type.Executable, old, "2b", 1),
            new FileMetadata("./noSum", FileMetadata.Type.Executable, recent, null, 1),
            new FileMetadata("./added", FileMetadata.Type.Executable, old, "4", 1) });
        // "./same" is left out even though its date changed, because its checksum matches.
        // "./changed" is included because its checksum differs. "./noSum" has no checksum, so its
        // changed date puts it in. The root "." appears here even though it is identical in both
        // trees.
        Assert.Equal(new[] { ".", "./added", "./changed", "./noSum" }, current.GetUpdateMeta(next).files.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // "./removed" is present only in the current tree, and "." appears in this set as well.
        Assert.Equal(new[] { ".", "./removed" }, current.GetDeleteMeta(next).files.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // The size counts four one-byte files and the zero-byte root directory, which gives 4.
        Assert.Equal(4, next.GetSize());
    }

    [Fact]
    public void VersionParsingAndOrder()
    {
        // Missing parts of a version default to 0.
        Assert.Equal(Version.CreateFromNumbers(1, 2, 0, 0), Version.CreateFromFullNumber("1.2"));
        Assert.True(Version.IsUnavailable(Version.CreateFromFullNumber("not a version")));
        Assert.True(Version.IsUnavailable(Version.CreateFromFullNumber("")));
        Assert.True(Version.IsUnavailable(null));
        // Parts compare as numbers, not text, so 10 ranks above 9.
        Assert.True(Version.CreateFromFullNumber("1.10.0.0") > Version.CreateFromFullNumber("1.9.9.9"));
        Assert.True(Version.CreateFromFullNumber("1.2.3.4") < Version.CreateFromFullNumber("1.2.3.5"));
        Assert.True(Version.CreateFromFullNumber("1.2.3.4") <= new Version(1, 2, 3, 4) && new Version(1, 2, 3, 4) >= Version.CreateFromFullNumber("1.2.3.4"));
        Assert.True(Version.Custom != Version.Unavailable && !Version.IsUnavailable(Version.Custom) && Version.Custom == Version.Custom);
        // A null version compares as lower than any version but is still not equal to one.
        Assert.True((Version)null <= new Version(0) && null != new Version(0));
        // By default niceNumber drops the fourth part; passing false keeps all four.
        Assert.Equal(("1.2.3", "1.2.3.4"), (new Version(1, 2, 3, 4).niceNumber(), new Version(1, 2, 3, 4).niceNumber(false)));
        Dictionary<Version, int> byVersion = new Dictionary<Version, int> { { new Version(3, 6), 1 } };
        // Versions built in different ways must hash and compare equal, or dictionary lookups by
        // version would miss.
        Assert.True(byVersion.ContainsKey(Version.CreateFromFullNumber("3.6.0.0")));
    }

    [Fact]
    public void CsvQuotesCommasNewlinesAndFallbacks()
    {
        // The quoted cell contains a comma, doubled quotes and a newline. The "empty" row has a
        // blank en cell.
        CSVReader csv = CSVReader.New("ID,en,fr\nq,\"a, \"\"b\"\"\nc\",x\nempty,,y");
        Assert.Equal("a, \"b\"\nc", csv.Parse("q", "en"));
        Assert.Equal("y", csv.Parse("empty", "fr"));
        Assert.Equal("fb", csv.SafeParse("missing", "en", "fb"));
        // With the fourth argument true, a blank cell gets the fallback; with false, the blank
        // string is returned as it is.
        Assert.Equal("fb", csv.SafeParse("empty", "en", "fb", true));
        Assert.Equal("", csv.SafeParse("empty", "en", "fb", false));
        // The ID column is not listed as a language column.
        Assert.Equal(new[] { "en", "fr" }, csv.GetSimpleColumns());
        // An unknown column falls back just as an unknown ID does.
        Assert.Equal("fb", csv.SafeParse("q", "de", "fb"));

        // a row short of cells reads blank; new data replaces the old
        csv.SetCSVData("ID,en,fr\nshort,z");
        Assert.Equal("", csv.Parse("short", "fr"));
        Assert.False(csv.IDExists("q"));
    }

    [Fact]
    public void SheetIdsFromRotate()
    {
        // Letters and digits wrap around inside their own range (z to a, 9 to 0, with the case
        // kept), while "-" is left unchanged.
        Assert.Equal("Ba0-", Decrypt.Rotate("Az9-", 1));
        Assert.Equal("Az9-", Decrypt.Rotate("Ba0-", -1));
    }

    [Fact]
    public void DiscordKeyOfIfsclVersions()
    {
        DiscordRichPresence drp = new DiscordRichPresence();
        // Only the major and minor parts matter for the key: 3.6.1 maps to "36x".
        Assert.Equal("ifscl_36x", drp.TypeToKey(DiscordRichPresence.Type.IFSCL, new Version(3, 6, 1)));
        Assert.Equal("ifscl_40x", drp.TypeToKey(DiscordRichPresence.Type.IFSCL, new Version(4)));
        // Versions without a key of their own, and a null version, map to the "unk" key.
        Assert.Equal("ifscl_unk", drp.TypeToKey(DiscordRichPresence.Type.IFSCL, new Version(3, 5, 9)));
        Assert.Equal("ifscl_unk", drp.TypeToKey(DiscordRichPresence.Type.IFSCL, null));
        // For this type the key ignores the version.
        Assert.Equal("lyokoconquerors", drp.TypeToKey(DiscordRichPresence.Type.LyokoConquerors, null));
    }

    [Fact]
    public void KnownIssueFallsBackToTheFirstLanguage()
    {
        using Harness h = new Harness(server: false);
        Localization.ChangeLanguage("fr", false);
        // "fr" is missing here, so the text of the first language given is used.
        Assert.Equal("crash", new KnownIssue(KnownIssuesManager.Type.Crash, new Dictionary<string, string> { { "en", "crash" } }).ToString());
        Assert.Equal("plantage", new KnownIssue(KnownIssuesManager.Type.Crash, new Dictionary<string, string> { { "en", "crash" }, { "fr", "plantage" } }).ToString());
        // With no languages at all, the text is the literal "NOT FOUND".
        Assert.Equal("NOT FOUND", new KnownIssue(KnownIssuesManager.Type.Crash, new Dictionary<string, string>()).ToString());
    }

    [Fact]
    public void UnsupportedLauncherVersions()
    {
        using (Harness h = new Harness())
        {
            // Listing this launcher version with a "!" prefix leaves the download URL empty. The
            // second case lists it plainly, and the URL then points to setup.exe.
            h.ServeSheets(unsupported: "1.0.0.0;!1.4.2.17");
            h.Start();
            h.Until(() => RentavexVersionManager.instance.state == RentavexVersionManager.State.Unsupported, what: "unsupported");
            Assert.Equal("", RentavexVersionManager.instance.onlineData.URL);
        }
        using (Harness h = new Harness())
        {
            h.ServeSheets(unsupported: "1.4.2.17");
            h.Start();
            h.Until(() => RentavexVersionManager.instance.state == RentavexVersionManager.State.Unsupported, what: "unsupported");
            Assert.Equal(h.url + "/setup.exe", RentavexVersionManager.instance.onlineData.URL);
        }
    }

    [Fact]
    public void GameStatesFromOnlineData()
    {
        using Harness h = new Harness();
        h.ServeSheets(ifscl: "3.6.1.0", ifsclURL: h.url + "/ifscl.zip");
        h.Start();
        // The game starts as uninstalled because the served data has a version and a URL for it.
        h.Until(() => h.Updater.state == UpdaterManager.State.Uninstalled, what: "uninstalled");
        h.Click("LyokoConquerors");
        // The other tab has no build in the served data, so it is shown as unavailable.
        h.Until(() => h.Updater.state == UpdaterManager.State.Unavailable, what: "unavailable without a build");
        h.Key("F3");
        h.Install("IFSCL", "IFSCL");
        h.InstalledVersion("3.6.1.0");
        Assert.Equal(UpdaterManager.State.Updated, h.Updater.state);
        h.InstalledVersion("3.7.0.0");
        Assert.Equal(UpdaterManager.State.Newer, h.Updater.state);
        h.InstalledVersion("3.6.0.9");
        Assert.Equal(UpdaterManager.State.Obsolete, h.Updater.state);
        h.InstalledVersion("garbage");
        // An installed version that cannot be parsed leaves the state at Connecting.
        Assert.Equal(UpdaterManager.State.Connecting, h.Updater.state);
    }

    [Fact]
    public void TabNamesAreSpacedWords()
    {
        using Harness h = new Harness(server: false);
        h.Start();
        string screen = h.Screen();
        // A tab name made of two joined capitalized words is displayed with a space between them,
        // while an all-capitals name stays as it is.
        Assert.Contains("Text: \"Lyoko Conquerors\"", screen);
        Assert.Contains("Text: \"IFSCL\"", screen);
    }
}
