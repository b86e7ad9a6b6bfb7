/*
 * Handles requests from client programs to queue a file for the global file cache or to change an
 * application's shared-downloads settings. As a MarshalByRefObject, calls made through a remote
 * reference run in the process that hosts it. There each method first persists the change and then
 * raises a static event, so subscribers in that process learn of it.
 */
using System;
using System.Reflection;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.DataAccess;
using Intuit.Spc.Esd.WinClient.Api.Configuration;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    /// <summary>
    /// What client programs ask of the shared downloads server (over IPC)
    /// </summary>
    public class CachedFileClientService : MarshalByRefObject
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        public static event EventHandler<JobUpdatedEventArgs> JobUpdated;

        public static event EventHandler<SharedDownloadsSettingsUpdatedEventArgs> SharedDownloadsSettingUpdated;

        // The server's broadcast client
        public static BroadcastClient BroadcastClient { get; set; }

        // Asks for the file at url to be fetched into the global file cache as fileName
        public string AddJob(string url, string fileName)
        {
            // The job is stored before the event fires, so a handler reading the open jobs can
            // already find it.
            string jobId = new CachedFileJobDataAccessor().AddJob(url, fileName);
            mLog.Info("Added cached file job " + jobId + " for " + url);

            // Copying the event to a local keeps an unsubscribe between the null check and the
            // call from causing a null invocation.
            EventHandler<JobUpdatedEventArgs> handler = JobUpdated;
            if (handler != null)
            {
                handler(this, new JobUpdatedEventArgs(jobId));
            }

            return jobId;
        }

        public void SetSharedDownloadsSettings(string applicationId, bool sharedDownloadsServer, bool sharedDownloadsClient)
        {
            ApplicationSettings settings = ConfigurationManager.GetSettings(applicationId);
            settings.SharedDownloadsServer = sharedDownloadsServer;
            settings.SharedDownloadsClient = sharedDownloadsClient;
            // Saved before the event is raised, so the stored values are already updated when
            // handlers run.
            settings.Save();
            mLog.Info("Shared downloads of " + applicationId + ": server " + sharedDownloadsServer + ", client " + sharedDownloadsClient);

            EventHandler<SharedDownloadsSettingsUpdatedEventArgs> handler = SharedDownloadsSettingUpdated;
            if (handler != null)
            {
                handler(this, new SharedDownloadsSettingsUpdatedEventArgs(applicationId));
            }
        }
    }
}
