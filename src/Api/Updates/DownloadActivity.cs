using System;

namespace Intuit.Spc.Esd.WinClient.Api.Updates
{
    /// <summary>
    /// The outcome of one download of a package, sent with the diagnostic data
    /// </summary>
    public class DownloadActivity
    {
        public string PackageId { get; set; }

        public DateTime StartDateTime { get; set; }

        public DateTime? FinishDateTime { get; set; }

        public int? ErrorCode { get; set; }

        public string ExceptionType { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }

        public long BytesTransferred { get; set; }

        public string RemoteName { get; set; }

        public string LocalName { get; set; }

        public bool FromPeer { get; set; }

        public bool IsMetricsSender { get; set; }
    }
}
