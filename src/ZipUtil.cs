using System;
using Ionic.Zip;

public static class ZipUtil
{
    /// <summary>
    /// True if every entry of the zip opens with this password
    /// </summary>
    public static bool CheckPass(string zipPath, string password)
    {
        return ZipFile.CheckZipPassword(zipPath, password);
    }

    /// <summary>
    /// Extracts the whole zip into the folder, overwriting, raising the progress handler on the way
    /// </summary>
    public static void UnzipWithPass(string zipPath, string folder, string password, EventHandler<ExtractProgressEventArgs> progress)
    {
        using (ZipFile zip = ZipFile.Read(zipPath))
        {
            if (!string.IsNullOrEmpty(password)) zip.Password = password;
            zip.ExtractProgress += progress;
            zip.ExtractAll(folder, ExtractExistingFileAction.OverwriteSilently);
        }
    }
}
