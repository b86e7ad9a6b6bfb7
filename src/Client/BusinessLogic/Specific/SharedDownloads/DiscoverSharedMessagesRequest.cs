using System;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    /// <summary>
    /// Asks for a machine that checked the application's messages later than the sender
    /// </summary>
    [Serializable]
    public class DiscoverSharedMessagesRequest : BroadcastMessage
    {
        public string ApplicationId { get; set; }

        // null when the sender never checked
        public DateTime? LastServerCheck { get; set; }
    }
}
