/*
 * A broadcast reply holding a server address and a last server check, which may be null. The
 * transactionId goes to the BroadcastMessage constructor, and both values are read-only after
 * construction.
 */
using System;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    [Serializable]
    public class DiscoverSharedMessagesResponse : BroadcastMessage
    {
        public DiscoverSharedMessagesResponse(string transactionId, string serverAddress, DateTime? lastServerCheck) : base(transactionId)
        {
            ServerAddress = serverAddress;
            LastServerCheck = lastServerCheck;
        }

        public string ServerAddress { get; private set; }

        public DateTime? LastServerCheck { get; private set; }
    }
}
