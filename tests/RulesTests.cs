using System;
using System.IO;
using System.Linq;
using Xunit;

public class RulesTests
{
    [Fact]
    public void BuildMetaWrittenFromAFolderReadsBackTheSameFiles()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rentavex-meta-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        File.WriteAllText(Path.Combine(dir, "IFSCL.exe"), "game");
        File.WriteAllText(Path.Combine(dir, "Data", "level.bin"), "level data");

        TreeFile scanned = new TreeFile(new DirectoryInfo(dir));
        TreeFile read = new TreeFile(scanned.ToString());
        Directory.Delete(dir, true);

        Assert.Equal(scanned.files.Keys.OrderBy(k => k), read.files.Keys.OrderBy(k => k));
        foreach (FileMetadata fm in scanned.files.Values)
        {
            FileMetadata back = read.files[fm.relativePath];
            Assert.Equal((fm.type, fm.bytes, fm.checksum), (back.type, back.bytes, back.checksum));
            Assert.Equal(fm.date.ToUniversalTime(), back.date, TimeSpan.FromSeconds(1));
        }
        Assert.Equal(14, read.GetSize());
    }
}
