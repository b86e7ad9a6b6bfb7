/*
 * Downloads a URL to a local path with WebClient, creating the target directory first, and turns
 * web failures into DownloadException.
 */
using System;
using System.IO;
using System.Net;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific;

namespace Intuit.Spc.Esd.Client.BusinessLogic
{
    /// <summary>
    /// Fetches a file by its URL (http, or file: for a folder)
    /// </summary>
    public static class FileDownloader
    {
        // A failure comes as a DownloadException
        public static void Download(string url, string localPath)
        {
            // Created first because WebClient does not create missing folders for the target file.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, localPath);
                }
            }
            catch (WebException e)
            {
                // The length of any partly written file is reported as the bytes transferred, or 0
                // if no file exists. A status code is set only when an HTTP response came back, so
                // a file: URL or a connection failure gives null. Only WebException is translated;
                // other exceptions pass through unchanged.
                long bytesTransferred = File.Exists(localPath) ? new FileInfo(localPath).Length : 0;
                HttpWebResponse response = e.Response as HttpWebResponse;
                int? errorCode = response == null ? (int?)null : (int)response.StatusCode;
                throw new DownloadException("Failed to download " + url + ": " + e.Message, e, bytesTransferred, localPath, url, errorCode);
            }
        }
    }
}
