/*
 * Listens for UDP datagrams on a background thread. It deserializes each one through
 * BroadcastMessageBinder, which allows only broadcast message types. It passes the message to the
 * first registered handler that accepts it and sends any response back to the sender's endpoint.
 * mUdpClient is shared between Stop and the receive thread: its being non-null is Running, and
 * replacing it ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Intuit.Spc.Esd.Client.Common.Logging;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast
{
    /// <summary>
    /// Receives broadcast messages over UDP, hands each to the first handler that can handle it,
    /// and sends the handler's response back to the sender
    /// </summary>
    public class BroadcastServer
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IPAddress mGroupAddress;
        private readonly int mPort;
        /// <summary>
        /// Tried in the order they were added; the first whose CanHandle returns true gets the
        /// message.
        /// </summary>
        private readonly List<IBroadcastMessageHandler> mHandlers = new List<IBroadcastMessageHandler>();
        private UdpClient mUdpClient;
        private Thread mReceiveThread;

        public BroadcastServer(IPAddress groupAddress, int port)
        {
            mGroupAddress = groupAddress;
            mPort = port;
        }

        public bool Running
        {
            get { return mUdpClient != null; }
        }

        public void AddHandler(IBroadcastMessageHandler handler)
        {
            mHandlers.Add(handler);
        }

        public void Start()
        {
            // A multicast group is joined; any other address is listened on
            bool multicast = (mGroupAddress.GetAddressBytes()[0] & 0xF0) == 224;
            UdpClient udpClient = new UdpClient(new IPEndPoint(multicast ? IPAddress.Any : mGroupAddress, mPort));
            if (multicast)
            {
                udpClient.JoinMulticastGroup(mGroupAddress);
            }

            // Set only after the join succeeds, so Running becomes true only for a working socket.
            mUdpClient = udpClient;
            // The thread keeps its own reference, so after Stop it can tell that its socket is no
            // longer the current one.
            mReceiveThread = new Thread(() => Receive(udpClient));
            // A background thread, so a blocked Receive does not keep the process alive.
            mReceiveThread.IsBackground = true;
            mReceiveThread.Start();
            mLog.Info("Broadcast server listening on " + mGroupAddress + ":" + mPort);
        }

        public void Stop()
        {
            // Stop needs a prior Start, because mReceiveThread and the socket are set only there.
            UdpClient udpClient = mUdpClient;
            // Cleared before Close. The blocked Receive then throws, the catch sees a different
            // socket and logs nothing, and the loop ends, so Join returns.
            mUdpClient = null;
            udpClient.Close();
            mReceiveThread.Join();
            mLog.Info("Broadcast server stopped");
        }

        private void Receive(UdpClient udpClient)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new BroadcastMessageBinder();
            while (mUdpClient == udpClient)
            {
                // Stays null if Receive fails, so the log then shows no sender.
                IPEndPoint sender = null;
                try
                {
                    byte[] data = udpClient.Receive(ref sender);
                    BroadcastMessage message = (BroadcastMessage)formatter.Deserialize(new MemoryStream(data));
                    IBroadcastMessageHandler handler = mHandlers.Find(h => h.CanHandle(message));
                    // When no handler accepts the message or the handler returns null, nothing is
                    // sent back.
                    BroadcastMessage response = handler == null ? null : handler.Handle(message);
                    if (response != null)
                    {
                        MemoryStream stream = new MemoryStream();
                        formatter.Serialize(stream, response);
                        // The reply is sent straight to the endpoint the request came from, not to
                        // the group.
                        udpClient.Send(stream.ToArray(), (int)stream.Length, sender);
                    }
                }
                catch (Exception e)
                {
                    // Closing the socket ends the wait for a message
                    if (mUdpClient == udpClient)
                    {
                        // A bad datagram or a failing handler is logged, and the loop goes on to
                        // the next message.
                        mLog.Error("Failed to handle a message from " + sender, e);
                    }
                }
            }
        }
    }
}
