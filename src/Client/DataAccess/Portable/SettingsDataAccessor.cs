using System.Net;

namespace Intuit.Spc.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// The client's machine-wide settings, from the app settings
    /// </summary>
    public class SettingsDataAccessor
    {
        public int GetSharedDownloadsServerUdpPort()
        {
            return int.Parse(Get("Intuit.Esd.SharedDownloadsServerUdpPort"));
        }

        // A multicast group, or one address that peers send to
        public IPAddress GetSharedDownloadsUdpGroupAddress()
        {
            return IPAddress.Parse(Get("Intuit.Esd.SharedDownloadsUdpGroupAddress"));
        }

        public int GetSharedDownloadsTcpPort()
        {
            return int.Parse(Get("Intuit.Esd.SharedDownloadsTcpPort"));
        }

        private static string Get(string key)
        {
            return System.Configuration.ConfigurationManager.AppSettings.Get(key);
        }
    }
}
