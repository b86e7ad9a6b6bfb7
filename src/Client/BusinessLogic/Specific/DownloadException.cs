/*
 * A failed download carrying what is needed to log it: bytes received, local and remote names, and
 * the HTTP status code when there was one; FileDownloader fills these from a WebException.
 */
using System;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific
{
    public class DownloadException : Exception
    {
        public DownloadException(string message, Exception innerException, long bytesTransferred, string localName, string remoteName, int? errorCode)
            : base(message, innerException)
        {
            BytesTransferred = bytesTransferred;
            LocalName = localName;
            RemoteName = remoteName;
            ErrorCode = errorCode;
        }

        public long BytesTransferred { get; private set; }

        public string LocalName { get; private set; }

        public string RemoteName { get; private set; }

        // The server's status code, when it answered
        public int? ErrorCode { get; private set; }
    }
}
