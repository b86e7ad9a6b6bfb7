/*
 * Holds the UDP socket this machine uses toward a shared downloads server's endpoint, and manages
 * only that socket's lifetime. Start binds a UdpClient to the given local port, Stop closes and
 * drops it, and Running reports whether a socket is open.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Intuit.Spc.Esd.Client.Common.Logging;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast
{
    /// <summary>
    /// This machine's side of the broadcasts to the shared downloads servers: a UDP socket
    /// </summary>
    public class BroadcastClient
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IPEndPoint mServer;
        private readonly int mLocalPort;
        private UdpClient mUdpClient;

        public BroadcastClient(IPEndPoint server, int localPort)
        {
            mServer = server;
            mLocalPort = localPort;
        }

        public bool Running
        {
            get { return mUdpClient != null; }
        }

        public void Start()
        {
            // Binding throws a SocketException if another socket holds the port. A localPort of 0
            // lets the system pick a port, which the log line then shows.
            mUdpClient = new UdpClient(mLocalPort);
            mLog.Info("Broadcast client for " + mServer + " on " + mUdpClient.Client.LocalEndPoint);
        }

        public void Stop()
        {
            mUdpClient.Close();
            mUdpClient = null;
            mLog.Info("Broadcast client stopped");
        }
    }
}
