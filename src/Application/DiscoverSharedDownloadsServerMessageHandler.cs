/*
 * Answers broadcast discovery requests for a shared downloads server. CanHandle accepts only
 * DiscoverSharedDownloadsServerRequest messages. Handle replies with this machine's TCP remoting
 * address only when the requested application is registered here and its settings mark this
 * machine as a SharedDownloadsServer. Otherwise it returns null, meaning no reply.
 */
using Intuit.Spc.Esd.Client.BusinessLogic.Specific;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Ipc.Remoting;
using Intuit.Spc.Esd.WinClient.Ipc.Remoting.UpdateServiceWorker;

namespace Intuit.Spc.Esd.WinClient.Application
{
    public class DiscoverSharedDownloadsServerMessageHandler : IBroadcastMessageHandler
    {
        private static ClientLogger sLog = ClientLogger.GetInstance(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public bool CanHandle(BroadcastMessage message)
        {
            return message is DiscoverSharedDownloadsServerRequest;
        }

        /// <summary>
        /// Expects CanHandle to have accepted the message first; any other message type leaves
        /// request null.
        /// </summary>
        public BroadcastMessage Handle(BroadcastMessage message)
        {
            DiscoverSharedDownloadsServerRequest request = message as DiscoverSharedDownloadsServerRequest;
            sLog.Debug("Handling " + request.TransactionId + " from " + message.MachineName);
            // See if we're even interested
            if (ApplicationDescriptor.IsRegistered(request.ApplicationId) == false)
            {
                sLog.Debug("Not responding to request: AppId not registered");
                return null;
            }

            // See if it's for an app we're a shared downloads server for..
            ApplicationSettings settings = ConfigurationManager.GetSettings(request.ApplicationId);
            if (settings.SharedDownloadsServer == false)
            {
                sLog.Debug("Not responding to request: Not a SharedDownloadsServer");
                return null;
            }
            // Get the tcp remoting address. We're the server.
            string url = SharedDownloadsTcpRemotingServer.GetRemoteServerAddress();

            sLog.Debug("Responding with url = " + url);
            return new DiscoverSharedDownloadsServerResponse(request.TransactionId, url);
        }
    }
}
