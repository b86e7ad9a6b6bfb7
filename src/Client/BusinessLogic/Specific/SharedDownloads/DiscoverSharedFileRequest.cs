using System;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    /// <summary>
    /// Asks for a machine whose global file cache holds the file
    /// </summary>
    [Serializable]
    public class DiscoverSharedFileRequest : BroadcastMessage
    {
        public string ApplicationId { get; set; }

        public string FileName { get; set; }

        public long FileSize { get; set; }

        // The file's SHA-256 hash, or null
        public byte[] SignatureData { get; set; }
    }
}
