namespace Intuit.Spc.Esd.Client.DataAccess
{
    /// <summary>
    /// A file to fetch into the global file cache
    /// </summary>
    public class CachedFileJob
    {
        public string JobId { get; set; }

        public string Url { get; set; }

        public string FileName { get; set; }

        public bool Done { get; set; }
    }
}
