using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.DataAccess.Portable;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Exceptions;
using Intuit.Spc.Esd.WinClient.Api.Internal.Ipc;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Ipc.Remoting;

namespace Intuit.Spc.Esd.WinClient.Application
{
	/// <summary>
	/// Shared downloads server.  Answers broadcast discovery requests from other machines and processes cached file jobs.
	/// </summary>
	public class SharedDownloadsServer
	{
		protected ManualResetEvent mStop = new ManualResetEvent(false);

		private BroadcastServer mBroadcastServer;
		private SharedDownloadsTcpRemotingServer mTcpRemotingServer;
		private BroadcastClient mBroadcastClient;
		private CachedFileJobProcessor mCachedFileJobProcessor;

		/// <summary>
		/// Logger for this class
		/// </summary>
		private static ClientLogger sLog =
			ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Constructor, sets up the broadcast server, broadcast client and job processor
		/// </summary>
		public SharedDownloadsServer()
		{
			//Get the port the server UDP port is to be sent on
			SettingsDataAccessor settingsDataAccessor = new SettingsDataAccessor();
			Int32 serverUdpPort = settingsDataAccessor.GetSharedDownloadsServerUdpPort();
			IPAddress serverUdpGroupAddress = settingsDataAccessor.GetSharedDownloadsUdpGroupAddress();

			//Initialize the broadcast server
			mBroadcastServer = new BroadcastServer(serverUdpGroupAddress, serverUdpPort);
			// BroadcastServer hands each message to the first handler whose CanHandle accepts it,
			// so the order of these calls sets precedence.
			mBroadcastServer.AddHandler(new DiscoverSharedDownloadsServerMessageHandler());
			mBroadcastServer.AddHandler(new DiscoverSharedMessagesMessageHandler());
			mBroadcastServer.AddHandler(new DiscoverSharedFileMessageHandler());

			sLog.Debug("ServerUdpGroupAddress = " + serverUdpGroupAddress);
			sLog.Debug("ServerUdpPort = " + serverUdpPort);

			//Establish the endpoint the broadcast client uses
			IPEndPoint client = new IPEndPoint(serverUdpGroupAddress, serverUdpPort);
			mBroadcastClient = new BroadcastClient(client, 0);

			sLog.Debug("ServerEndpoint = " + client);

			// These static events are subscribed once here rather than in Start, so repeated Start
			// and Stop calls add no duplicate handlers.
			CachedFileClientService.SharedDownloadsSettingUpdated += CachedFileClientService_SharedDownloadsSettingUpdated;
			CachedFileClientService.JobUpdated += CachedFileClientService_JobUpdated;
			CachedFileClientService.BroadcastClient = mBroadcastClient;
			mCachedFileJobProcessor = CachedFileJobProcessor.Instance;

			sLog.Debug("ServerEndpoint = " + client);

			// Created but not started here; it is started and stopped together with the broadcast
			// server.
			mTcpRemotingServer = new SharedDownloadsTcpRemotingServer();
		}

		/// <summary>
		/// Start the server
		/// </summary>
		public void Start()
		{
			// Each step has its own try so that one failure does not keep the later steps from
			// running.
			try
			{
				sLog.Method(MethodBase.GetCurrentMethod());

				//Flag that we should no longer be stopped
				mStop.Reset();

				//Start the Broadcast Server
				try
				{
					StartOrStopBroadcastingIfApplicable();
				}
				catch (Exception ex)
				{
					sLog.Error("StartOrStopBroadcastingIfApplicable failed", ex);
				}

				//Try and open the firewall
				try
				{
					// Only the firewall exception is caught here. Any other exception from these
					// lines goes to the outer catch, and the job processor is then not started.
					ElevatedUtilities elevatedUtilities = new ElevatedUtilities();
					elevatedUtilities.UpdateSharedDownloadsWindowsFirewallSettings(false);
				}
				catch (FailedToUpdateFirewallSettingsException ex)
				{
					sLog.Error("Failed to update the Windows Firewall settings", ex);
				}

				//Start processing existing jobs
				try
				{
					mCachedFileJobProcessor.Start();
				}
				catch (Exception ex)
				{
					sLog.Error("StartProcessingExistingJobs failed", ex);
				}
			}
			catch (Exception ex)
			{
				sLog.Error(ex);
			}
		}


		/// <summary>
		/// Stop the server
		/// </summary>
		public void Stop()
		{
			sLog.Method(MethodBase.GetCurrentMethod());

			//Signal the stop            
			mStop.Set();

			//Stop the Broadcast Server
			try
			{
				// The TCP remoting server only runs alongside the broadcast server, so the
				// broadcast server's Running flag stands for both.
				if (mBroadcastServer.Running)
				{
					sLog.Debug("Stopping broadcast server");
					mTcpRemotingServer.Stop();
					mBroadcastServer.Stop();
					sLog.Debug("Stopped broadcast server");
				}
			}
			catch (Exception ex)
			{
				sLog.Error("Failed to stop broadcast server", ex);
			}

			//Stop the Broadcast Client
			try
			{
				if (mBroadcastClient.Running)
				{
					sLog.Debug("Stopping broadcast client");
					mBroadcastClient.Stop();
					sLog.Debug("Stopped broadcast client");
				}
			}
			catch (Exception ex)
			{
				sLog.Error("Failed to stop broadcast client", ex);
			}

			//Stop the Job Processor
			try
			{
				// The job processor is stopped whatever the broadcast state is.
				sLog.Debug("Stopping transfer daemon");
				mCachedFileJobProcessor.Stop();
				sLog.Debug("Stopped transfer daemon");
			}
			catch (Exception ex)
			{
				sLog.Error("Failed to stop transfer daemon", ex);
			}
		}

		/// <summary>
		/// React to an update in the databaase
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void CachedFileClientService_JobUpdated(object sender, JobUpdatedEventArgs e)
		{
			try
			{
				sLog.Debug("Starting job processor in response to " + e.EsdJobId);
				// Any job update reruns ProcessJobs, whichever job changed.
				mCachedFileJobProcessor.ProcessJobs();
				sLog.Debug("Started job processor");
			}
			catch (Exception ex)
			{
				sLog.Error("StartProcessingExistingJobs failed", ex);
			}
		}


		/// <summary>
		/// React to an update in the databaase
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void CachedFileClientService_SharedDownloadsSettingUpdated(object sender, SharedDownloadsSettingsUpdatedEventArgs e)
		{
			try
			{
				sLog.Debug("Change in " + e.ApplicationId + " settings triggering potential broadcast change");
				// A change for one application re-evaluates every registered application.
				StartOrStopBroadcastingIfApplicable();
			}
			catch (Exception ex)
			{
				sLog.Error("StartOrStopBroadcastingIfApplicable failed", ex);
			}
		}

		/// <summary>
		/// Start or stop the broadcast server and broadcast client based on applications that are currently running
		/// </summary>
		private void StartOrStopBroadcastingIfApplicable()
		{
			// The server runs if any application with the feature enabled has the server setting,
			// and the client runs if any has the client setting. The ids only act as flags and log
			// text, and when several match, the last one in the list is kept.
			List<ApplicationDescriptor> descriptors = ApplicationDescriptor.GetAllRegisteredApplications();

			//Start by assuming nobody wants to be a server or client
			String applicationIdToBroadcast = null;
			String applicationIdToRespond = null;

			//Create the data accessor
			SharedDownloadsServerDataAccessor serverDataAccessor = new SharedDownloadsServerDataAccessor();
			SharedDownloadsClientDataAccessor clientDataAccessor = new SharedDownloadsClientDataAccessor();

			//Loop through each application...
			foreach (ApplicationDescriptor descriptor in descriptors)
			{
				//If the application uses shared files...
				if (descriptor.SharedDownloadsFeatureEnabled)
				{
					//Get the settings for the application
					ApplicationSettings settings =
						ConfigurationManager.GetSettings(descriptor.ApplicationId);

					//Is it a server?
					if (settings.SharedDownloadsServer)
					{
						applicationIdToBroadcast = descriptor.ApplicationId;

						//Ensure we register this feature
						if (!serverDataAccessor.Exists(descriptor.ApplicationId))
						{
							// This runs on every call, so the Exists check means the entry is only
							// added when not already present.
							serverDataAccessor.AddServer(descriptor.ApplicationId);
						}
					}

					//Is it a client?
					if (settings.SharedDownloadsClient)
					{
						applicationIdToRespond = descriptor.ApplicationId;

						//Ensure we register this feature
						if (!clientDataAccessor.Exists(descriptor.ApplicationId))
						{
							clientDataAccessor.AddClient(descriptor.ApplicationId);
						}
					}
				}
			}

			//If we have an application to broadcast for and we are not currently doing so...
			if (applicationIdToBroadcast != null && !mBroadcastServer.Running)
			{
				// The Running checks make a repeated call do nothing when the state already
				// matches, so Start and the settings event can both call this.
				sLog.Debug("Starting broadcast server for " + applicationIdToBroadcast);
				mTcpRemotingServer.Start();
				mBroadcastServer.Start();
				sLog.Debug("Started broadcast server for " + applicationIdToBroadcast);
			}
			//Otherwise if nobody wants to be a server and we are
			else if (applicationIdToBroadcast == null && mBroadcastServer.Running)
			{
				sLog.Debug("Stopping server - nobody is enabled anymore");
				mTcpRemotingServer.Stop();
				mBroadcastServer.Stop();
				sLog.Debug("Stopped server - nobody is enabled anymore");
			}



			//If we have an application to be a client for and we are not currently doing so...
			if (applicationIdToRespond != null && !mBroadcastClient.Running)
			{
				sLog.Debug("Starting broadcast client for " + applicationIdToRespond);
				mBroadcastClient.Start();
				sLog.Debug("Started broadcast client for " + applicationIdToRespond);
			}
			//Otherwise if nobody wants to be a client and we are
			else if (applicationIdToRespond == null && mBroadcastClient.Running)
			{
				sLog.Debug("Stopping server - nobody is enabled anymore");
				mBroadcastClient.Stop();
				sLog.Debug("Stopped server - nobody is enabled anymore");
			}
		}


		/// <summary>
		/// Exposes the status of the broadcast client
		/// </summary>
		internal bool BroadcastClientRunning
		{
			get
			{
				return mBroadcastClient.Running;
			}
		}

		/// <summary>
		/// Exposes the status of the broadcast server
		/// </summary>
		internal bool BroadcastServerRunning
		{
			get
			{
				return mBroadcastServer.Running;
			}
		}
	}
}
