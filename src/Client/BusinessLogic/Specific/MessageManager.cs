using System;
using System.Net;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific
{
    /// <summary>
    /// Talks to a message server: a folder URL holding messages.xml
    /// </summary>
    public class MessageManager
    {
        public const string MessagesFileName = "messages.xml";

        // The server's folder URL, to resolve the names in it
        public static Uri GetServerUri(string messageServer)
        {
            return new Uri(messageServer.TrimEnd('/') + "/");
        }

        public string GetMessages(Uri server)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(new Uri(server, MessagesFileName));
            }
        }

        public void PutData(Uri server, string name, byte[] data)
        {
            using (WebClient client = new WebClient())
            {
                client.UploadData(new Uri(server, name), "PUT", data);
            }
        }
    }
}
