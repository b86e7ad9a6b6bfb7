/*
 * Opens a TCP remoting channel on the port from the settings, with PeerChannelSink after the
 * binary formatter, so peers cannot reach the services it refuses. Stop must follow Start, because
 * mChannel is set only there.
 */
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.DataAccess.Portable;

namespace Intuit.Spc.Esd.WinClient.Ipc.Remoting
{
    /// <summary>
    /// The TCP channel that peers reach this machine's shared downloads through
    /// </summary>
    public class SharedDownloadsTcpRemotingServer
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private TcpServerChannel mChannel;

        public void Start()
        {
            // The channel is named SharedDownloads, and its port is read from the settings at each
            // start.
            mChannel = new TcpServerChannel("SharedDownloads", new SettingsDataAccessor().GetSharedDownloadsTcpPort(), new BinaryServerFormatterSinkProvider { Next = new PeerChannelSink() });
            ChannelServices.RegisterChannel(mChannel, false);
            mLog.Info("Shared downloads TCP server listening at " + GetRemoteServerAddress());
        }

        public void Stop()
        {
            // Listening stops before the channel is unregistered.
            mChannel.StopListening(null);
            ChannelServices.UnregisterChannel(mChannel);
            mLog.Info("Shared downloads TCP server stopped");
        }

        public static string GetRemoteServerAddress()
        {
            return "tcp://" + Dns.GetHostName() + ":" + new SettingsDataAccessor().GetSharedDownloadsTcpPort();
        }
    }
}
