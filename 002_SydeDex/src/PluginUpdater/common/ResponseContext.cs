namespace PluginUpdater.common
{
    /// <summary>
    /// One update package: the domains it is for (comma-separated, or "default"), its download path
    /// under DOWNLOAD_URL, version, release date and size.
    /// </summary>
    class ResponseContext
    {
        public string domain { get; set; }
        public string url { get; set; }
        public string version { get; set; }
        public string releaseDate { get; set; }
        public string fileSize { get; set; }
    }
}
