namespace Online
{
    public static class GoogleDrive
    {
        /// <summary>
        /// Where the sheets are exported from; the environment variable RENTAVEX_SHEETS_URL points it elsewhere (e.g. a server on this machine)
        /// </summary>
        public static string sheetsURL = System.Environment.GetEnvironmentVariable("RENTAVEX_SHEETS_URL") ?? "https://docs.google.com/spreadsheets/d/";

        public static string GetSheetDownloadLink(string sheetId, string gid)
        {
            return sheetsURL + sheetId + "/export?format=csv&gid=" + gid;
        }
    }
}
