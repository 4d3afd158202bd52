namespace Online
{
    /// <summary>
    /// Links to the files that the launcher keeps on Google Drive.
    /// </summary>
    public static class GoogleDrive
    {
        /// <summary>
        /// The direct download link of a Drive file.
        /// </summary>
        public static string GetDownloadLink(string id)
        {
            return "https://drive.google.com/uc?export=download&id=" + id;
        }

        /// <summary>
        /// The CSV export link of a tab of a sheet.
        /// </summary>
        public static string GetSheetDownloadLink(string id, string gid)
        {
            return "https://docs.google.com/spreadsheets/d/" + id + "/export?format=csv&gid=" + gid;
        }
    }
}
