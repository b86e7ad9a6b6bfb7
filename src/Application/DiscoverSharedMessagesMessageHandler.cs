using System;
using System.Reflection;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Spc.Esd.Client.DataAccess.Portable;
using Intuit.Spc.Esd.Client.Common.Utilities;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Ipc.Remoting;
using Intuit.Spc.Esd.WinClient.Api.Configuration;


namespace Intuit.Spc.Esd.WinClient.Application
{
	/// <summary>
	/// Responds to broadcast requests asking whether this server has checked for messages
	/// </summary>
	public class DiscoverSharedMessagesMessageHandler : IBroadcastMessageHandler
	{
		/// <summary>
		/// Logger for this class
		/// </summary>
		private static ClientLogger mLog =
			ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Constructor
		/// </summary>
		public DiscoverSharedMessagesMessageHandler()
		{
		}

		/// <summary>
		/// Determines if a message handler can handle an incoming message.
		/// This should also account for having the correct version
		/// </summary>
		/// <param name="message">Incoming message from the broadcast client</param>
		/// <returns>True if the message handler can handle the message, false otherwise</returns>
		public bool CanHandle(BroadcastMessage message)
		{
			// Accepts only DiscoverSharedMessagesRequest, the type Handle casts the incoming
			// message to.
			return message is DiscoverSharedMessagesRequest;
		}

		/// <summary>
		/// Handles a message and returns a response, if necessary.
		/// </summary>
		/// <param name="message">Incoming message from the broadcast client</param>
		/// <returns>Response message, or null if no response message should be sent</returns>
		public BroadcastMessage Handle(BroadcastMessage message)
		{
			//Cast the request
			DiscoverSharedMessagesRequest request = message as DiscoverSharedMessagesRequest;

			// This check comes first because the last-check timestamp below is read from this
			// directory. Without it there is nothing to compare, so no reply is sent.
			string appDataPath = ClientDirectoryUtilities.FindApplicationDataDirectory(request.ApplicationId);
			if (appDataPath == null)
			{
				mLog.Debug("The application persistence directory doesn't exist");
				return null;
			}

			//Ensure we are registered for the application
			if (!ApplicationDescriptor.IsRegistered(request.ApplicationId))
			{
				mLog.Debug("App not registered: " + request.ApplicationId);
				return null;
			}

			//Only respond if the user wants to serve files for this application
			ApplicationSettings settings =
				ConfigurationManager.GetSettings(request.ApplicationId);
			// Same per-application opt-in as for shared files: without SharedDownloadsServer set,
			// this machine stays silent.
			if (!settings.SharedDownloadsServer)
			{
				mLog.Debug("App not shared downloads server: " + request.ApplicationId);
				return null;
			}

			//Generate a response if we have checked for messages since the client checked (or if they are new)
			mLog.Debug("Searching for messages later than " + request.LastServerCheck);

			DeliveryTargetBaseDataAccessor deliveryTargetDataAccessor = new DeliveryTargetBaseDataAccessor(appDataPath);
			DateTime? lastServerCheck = deliveryTargetDataAccessor.GetLastServerCheck(request.ApplicationId);
			// A server that has never checked for messages has nothing to offer, so it stays
			// silent.
			if (!lastServerCheck.HasValue)
			{
				mLog.Debug("Haven't checked for messages");
				return null;
			}

			// Reply only if the client has never checked, or checked earlier than this server. For
			// example, client at 09:00 and server at 10:00 gives a reply, while client at 11:00
			// does not. Equal times also give no reply.
			if (request.LastServerCheck == null || request.LastServerCheck < lastServerCheck)
			{
				mLog.Debug("Generating response");
				// The reply includes this server's own check time alongside its address.
				return GenerateResponse(request.TransactionId, lastServerCheck);
			}

			mLog.Debug("The client has checked for messages more recently than the server");
			return null;
		}

		/// <summary>
		/// Generate the discover response message
		/// </summary>
		/// <param name="transactionId">The tranaction Id to respond with</param>
		/// <param name="lastServerCheck">The time this server last checked for messages</param>
		/// <returns>An appropriate response message</returns>
		private DiscoverSharedMessagesResponse GenerateResponse(String transactionId, DateTime? lastServerCheck)
		{
			//Get the uri of this server
			String serverAddress = SharedDownloadsTcpRemotingServer.GetRemoteServerAddress();

			//Re return the response
			return new DiscoverSharedMessagesResponse(transactionId, serverAddress, lastServerCheck);
		}
	}
}
