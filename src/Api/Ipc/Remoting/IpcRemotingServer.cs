/*
 * Exposes ElevatedUtilities and CachedFileClientService to client programs on the same machine
 * over a named-pipe IPC channel. The static constructor registers both types once per process as
 * SingleCall services, so each remote call gets a new object. Start and Stop only create and
 * remove the channel, and they can be repeated.
 */
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.WinClient.Api.Internal.Ipc;

namespace Intuit.Spc.Esd.WinClient.Ipc.Remoting
{
    /// <summary>
    /// Publishes ElevatedUtilities and CachedFileClientService to the client programs of this machine
    /// </summary>
    public class IpcRemotingServer
    {
        /// <summary>
        /// Must match the port name that clients use to connect.
        /// </summary>
        public const string PortName = "Intuit.Esd.UpdateService";

        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private IpcServerChannel mChannel;

        // The services stay published across restarts of the channel
        static IpcRemotingServer()
        {
            // The object URIs are the type names, so clients address each service by its class
            // name.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ElevatedUtilities), typeof(ElevatedUtilities).Name, WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(CachedFileClientService), typeof(CachedFileClientService).Name, WellKnownObjectMode.SingleCall);
        }

        public void Start()
        {
            mChannel = new IpcServerChannel("EsdIpcServer", PortName);
            ChannelServices.RegisterChannel(mChannel, false);
            mLog.Info("IPC server listening at " + mChannel.GetChannelUri());
        }

        public void Stop()
        {
            // Has no effect when no channel is running, so calling Stop before Start, or twice,
            // does nothing.
            if (mChannel != null)
            {
                // Listening stops before the channel is unregistered; clearing mChannel lets a
                // later Start create a new channel.
                mChannel.StopListening(null);
                ChannelServices.UnregisterChannel(mChannel);
                mChannel = null;
                mLog.Info("IPC server stopped");
            }
        }
    }
}
