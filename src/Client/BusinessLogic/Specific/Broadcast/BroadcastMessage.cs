using System;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast
{
    /// <summary>
    /// A message between the broadcast clients and servers of the machines on the network
    /// </summary>
    [Serializable]
    public abstract class BroadcastMessage
    {
        protected BroadcastMessage() : this(Guid.NewGuid().ToString())
        {
        }

        // A response carries its request's transaction id
        protected BroadcastMessage(string transactionId)
        {
            TransactionId = transactionId;
            MachineName = Environment.MachineName;
        }

        public string TransactionId { get; set; }

        public string MachineName { get; set; }
    }
}
