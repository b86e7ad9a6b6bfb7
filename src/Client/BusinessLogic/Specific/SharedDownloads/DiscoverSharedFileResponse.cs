/*
 * A broadcast reply holding a server address. The transactionId goes to the BroadcastMessage
 * constructor, and ServerAddress is fixed once the reply is built.
 */
using System;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    [Serializable]
    public class DiscoverSharedFileResponse : BroadcastMessage
    {
        public DiscoverSharedFileResponse(string transactionId, string serverAddress) : base(transactionId)
        {
            ServerAddress = serverAddress;
        }

        public string ServerAddress { get; private set; }
    }
}
