using System;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;

namespace Intuit.Spc.Esd.WinClient.Ipc.Remoting.UpdateServiceWorker
{
    /// <summary>
    /// Asks for a machine that serves shared downloads for the application
    /// </summary>
    [Serializable]
    public class DiscoverSharedDownloadsServerRequest : BroadcastMessage
    {
        public string ApplicationId { get; set; }
    }
}
