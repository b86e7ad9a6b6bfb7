using System;
using System.IO;

namespace Intuit.Spc.Esd.Client.Common.Utilities
{
    /// <summary>
    /// The client's folders under its root: app setting Intuit.Esd.RootDirectory (environment
    /// variables expanded), else CommonApplicationData\Intuit\ESD. Each is created when asked for.
    /// </summary>
    public static class ClientDirectoryUtilities
    {
        public static string GetLogFileDirectory()
        {
            return GetDirectory("Logs");
        }

        // Holds a persistent store folder per application, named by its id
        public static string GetDataFileDirectory()
        {
            return GetDirectory("Data");
        }

        public static string GetGlobalFileCacheDirectory()
        {
            return GetDirectory("GlobalFileCache");
        }

        public static string GetApplicationIdFromApplicationDirectory(string applicationDirectory)
        {
            return Path.GetFileName(applicationDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        // null when the application has no persistent store
        public static string FindApplicationDataDirectory(string applicationId)
        {
            string directory = Path.Combine(GetDataFileDirectory(), applicationId);
            return Directory.Exists(directory) ? directory : null;
        }

        private static string GetDirectory(string name)
        {
            string root = System.Configuration.ConfigurationManager.AppSettings.Get("Intuit.Esd.RootDirectory");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intuit", "ESD");
            }

            return Directory.CreateDirectory(Path.Combine(Environment.ExpandEnvironmentVariables(root), name)).FullName;
        }
    }
}
