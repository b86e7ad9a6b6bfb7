using System;
using System.Reflection;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Ipc.Remoting;


namespace Intuit.Spc.Esd.WinClient.Application
{
	/// <summary>
	/// Responds to broadcast requests looking for a shared file
	/// </summary>
	public class DiscoverSharedFileMessageHandler : IBroadcastMessageHandler
	{
		/// <summary>
		/// Logger for this class
		/// </summary>
		private static ClientLogger mLog =
			ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// The global file cache to use
		/// </summary>
		private GlobalFileCache mGlobalFileCache;

		/// <summary>
		/// Constructor - just delegates our work to the shared file cache
		/// </summary>
		public DiscoverSharedFileMessageHandler()
		{
			//Get the global file cache
			mGlobalFileCache = new GlobalFileCache();
		}

		/// <summary>
		/// Determines if a message handler can handle an incoming message.
		/// This should also account for having the correct version
		/// </summary>
		/// <param name="message">Incoming message from the broadcast client</param>
		/// <returns>True if the message handler can handle the message, false otherwise</returns>
		public bool CanHandle(BroadcastMessage message)
		{
			// Accepts only DiscoverSharedFileRequest, the type Handle casts the incoming message
			// to.
			return message is DiscoverSharedFileRequest;
		}

		/// <summary>
		/// Handles a message and returns a response, if necessary.
		/// </summary>
		/// <param name="message">Incoming message from the broadcast client</param>
		/// <returns>Response message, or null if no response message should be sent</returns>
		public BroadcastMessage Handle(BroadcastMessage message)
		{
			//Cast the request
			DiscoverSharedFileRequest request = message as DiscoverSharedFileRequest;

			//Ensure we are registered for the application
			if (!ApplicationDescriptor.IsRegistered(request.ApplicationId))
			{
				mLog.Debug("App not registered: " + request.ApplicationId);
				// A null return means no reply is broadcast, so requests for unregistered
				// applications get no answer from this machine.
				return null;
			}

			//Only respond if the user wants to serve files for this application
			ApplicationSettings settings =
				ConfigurationManager.GetSettings(request.ApplicationId);
			// Serving is opt-in per application: without SharedDownloadsServer set, this machine
			// never answers, even when it holds the file.
			if (!settings.SharedDownloadsServer)
			{
				mLog.Debug("App not shared downloadsserver: " + request.ApplicationId);
				return null;
			}

			if (request != null)
			{
				//Find any files that match the content of the file
				mLog.Debug("Searching for file " + request.FileName);
				// Name, size and signature data must all match. A null location means no cached
				// copy satisfies them.
				String location = mGlobalFileCache.FindFile(request.FileName, request.FileSize, request.SignatureData);

				//We found a match, so broadcast back to the requesting client
				if (location != null)
				{
					mLog.Debug("Found match: " + location);
					// The reply carries only the request's transaction id and this server's
					// remoting address.
					return GenerateResponse(request.TransactionId);
				}
			}

			//We did not find a file, so don't respond
			mLog.Debug("Failed to find any files matching the content of " + request.FileName);
			// Not finding the file sends no reply, the same outcome as the rejections above.
			return null;
		}

		/// <summary>
		/// Generate the discover response message
		/// </summary>
		/// <param name="transactionId">The tranaction Id to respond with</param>
		/// <returns>An appropriate response message</returns>
		private DiscoverSharedFileResponse GenerateResponse(string transactionId)
		{
			//Get the uri of this server
			String serverAddress = SharedDownloadsTcpRemotingServer.GetRemoteServerAddress();

			//Re return the response
			return new DiscoverSharedFileResponse(transactionId, serverAddress);
		}
	}
}
