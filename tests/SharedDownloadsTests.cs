/*
 * Tests a machine's shared-downloads server. It covers discovery requests sent over UDP, and
 * switching the broadcast server and client on and off through the client service. It also covers
 * the handlers that answer requests for messages and for files in the global cache, and the cache
 * job that fills that cache. The constructor registers "App" with SharedDownloadsServer set, so a
 * started server counts it among its applications. Every test that starts a server stops it in
 * finally, so its ports are free again for the next test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Spc.Esd.Client.DataAccess.Portable;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Ipc.Remoting;
using Intuit.Spc.Esd.WinClient.Ipc.Remoting.UpdateServiceWorker;
using Xunit;

namespace Intuit.Spc.Esd.WinClient.Application.Tests
{
    public class SharedDownloadsTests
    {
        private readonly ApplicationSettings mSettings;

        // A registered application that this machine serves shared downloads for
        public SharedDownloadsTests()
        {
            TestRoot.Reset();
            mSettings = TestRoot.Register("App", AutomaticUpdateSetting.Disabled);
            mSettings.SharedDownloadsServer = true;
            mSettings.Save();
        }

        // Sends the message over UDP to the broadcast server; its answer, or null
        private static BroadcastMessage Send(BroadcastMessage message)
        {
            // Bound to an ephemeral loopback port, so the server's answer comes back to this same
            // socket.
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // A one-second receive timeout turns a request the server ignores into a
                // SocketException, which Send reports as null.
                client.Client.ReceiveTimeout = 1000;
                // Request and answer travel as BinaryFormatter payloads, one message per datagram.
                BinaryFormatter formatter = new BinaryFormatter();
                MemoryStream stream = new MemoryStream();
                formatter.Serialize(stream, message);
                // Sent on loopback straight to the configured server UDP port, so only this
                // machine's server receives it.
                client.Send(stream.ToArray(), (int)stream.Length, new IPEndPoint(IPAddress.Loopback, new SettingsDataAccessor().GetSharedDownloadsServerUdpPort()));
                try
                {
                    IPEndPoint sender = null;
                    return (BroadcastMessage)formatter.Deserialize(new MemoryStream(client.Receive(ref sender)));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// For an application it serves, the server echoes the transaction id and gives the address
        /// of its TCP remoting server. For an unknown application it stays silent. Starting the
        /// server has already recorded App in the list of served applications.
        /// </summary>
        [Fact]
        public void ServerAnswersDiscoveryOverUdpForItsApplicationsOnly()
        {
            SharedDownloadsServer server = new SharedDownloadsServer();
            server.Start();
            try
            {
                Assert.True(new SharedDownloadsServerDataAccessor().Exists("App"));
                DiscoverSharedDownloadsServerRequest request = new DiscoverSharedDownloadsServerRequest();
                request.ApplicationId = "App";
                DiscoverSharedDownloadsServerResponse response = (DiscoverSharedDownloadsServerResponse)Send(request);
                Assert.Equal(request.TransactionId, response.TransactionId);
                Assert.Equal(SharedDownloadsTcpRemotingServer.GetRemoteServerAddress(), response.Url);

                request.ApplicationId = "Unregistered";
                Assert.Null(Send(request));
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// App starts with SharedDownloadsServer off, so the broadcast server isn't running after
        /// Start. Turning both settings on through the client service starts the broadcast server
        /// and client and records App as a client. Turning both off stops them, all while the same
        /// server object keeps running.
        /// </summary>
        [Fact]
        public void BroadcastingFollowsTheSettingsAClientChanges()
        {
            mSettings.SharedDownloadsServer = false;
            mSettings.Save();
            SharedDownloadsServer server = new SharedDownloadsServer();
            server.Start();
            try
            {
                Assert.False(server.BroadcastServerRunning);
                CachedFileClientService service = new CachedFileClientService();
                service.SetSharedDownloadsSettings("App", true, true);
                Assert.True(server.BroadcastServerRunning);
                Assert.True(server.BroadcastClientRunning);
                Assert.True(new SharedDownloadsClientDataAccessor().Exists("App"));

                service.SetSharedDownloadsSettings("App", false, false);
                Assert.False(server.BroadcastServerRunning);
                Assert.False(server.BroadcastClientRunning);
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// The handler answers only when this machine's last server check for App is later than the
        /// requester's. With no check stored it returns null. With a check one day after the
        /// request's, it returns that time and the TCP address. When the request's check moves one
        /// more day later, it returns null again.
        /// </summary>
        [Fact]
        public void MessagesRequestIsAnsweredWhenThisMachineCheckedLater()
        {
            DiscoverSharedMessagesMessageHandler handler = new DiscoverSharedMessagesMessageHandler();
            DiscoverSharedMessagesRequest request = new DiscoverSharedMessagesRequest();
            request.ApplicationId = "App";
            request.LastServerCheck = new DateTime(2026, 1, 1);
            Assert.Null(handler.Handle(request));

            DateTime lastServerCheck = new DateTime(2026, 1, 2);
            // Writes into the Application.xml that Register saved; SetLastServerCheck updates the
            // application already in the store.
            new DeliveryTargetBaseDataAccessor(Path.Combine(TestRoot.Root, "Data", "App")).SetLastServerCheck("App", lastServerCheck);
            DiscoverSharedMessagesResponse response = (DiscoverSharedMessagesResponse)handler.Handle(request);
            Assert.Equal(lastServerCheck, response.LastServerCheck);
            Assert.Equal(SharedDownloadsTcpRemotingServer.GetRemoteServerAddress(), response.ServerAddress);

            request.LastServerCheck = new DateTime(2026, 1, 3);
            Assert.Null(handler.Handle(request));
        }

        /// <summary>
        /// A file request is answered only once the cache holds a file of that name and the
        /// requested size. It returns null before the cache job runs, an answer after the job has
        /// copied the file, and null again when the size is one byte off.
        /// </summary>
        [Fact]
        public void CachedFileJobFillsTheCacheThatAnswersFileRequests()
        {
            string path = Path.Combine(TestRoot.MessageServer, "Shared.bin");
            File.WriteAllText(path, "shared file");
            DiscoverSharedFileMessageHandler handler = new DiscoverSharedFileMessageHandler();
            DiscoverSharedFileRequest request = new DiscoverSharedFileRequest();
            request.ApplicationId = "App";
            request.FileName = "Shared.bin";
            request.FileSize = new FileInfo(path).Length;
            Assert.Null(handler.Handle(request));

            SharedDownloadsServer server = new SharedDownloadsServer();
            server.Start();
            try
            {
                // The job goes in through the client service while the started server runs, so the
                // test polls until the file shows up in the cache.
                new CachedFileClientService().AddJob(new Uri(path).AbsoluteUri, "Shared.bin");
                Assert.True(TestRoot.WaitUntil(() => handler.Handle(request) != null));

                request.FileSize++;
                Assert.Null(handler.Handle(request));

                // A name that leads out of the cache folder finds nothing there
                File.WriteAllText(Path.Combine(TestRoot.MessageServer, "Other.bin"), "shared file");
                request.FileName = "../MessageServer/Other.bin";
                // The size matches the file's again, so only the name decides the null answer
                // below.
                request.FileSize--;
                Assert.Null(handler.Handle(request));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
