namespace Intuit.Spc.Esd.Core.Portable.Logging
{
    /// <summary>
    /// Where the client's loggers write
    /// </summary>
    public static class Logger
    {
        static Logger()
        {
            DefaultLogFileName = "EsdClientLog.txt";
        }

        public static string DefaultLogFileName { get; set; }

        // null: the client's log folder
        public static string DefaultLogDirectoryPath { get; set; }
    }
}
