/*
 * A serializable reply to a discovery request that reuses the request's transaction id and carries
 * a URL back.
 */
using System;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;

namespace Intuit.Spc.Esd.WinClient.Ipc.Remoting.UpdateServiceWorker
{
    [Serializable]
    public class DiscoverSharedDownloadsServerResponse : BroadcastMessage
    {
        public DiscoverSharedDownloadsServerResponse(string transactionId, string url) : base(transactionId)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }
}
