/*
 * Tracks the updates of one application and a chosen set of its components, whose ids form
 * mTargetIds. CheckForUpdatesAsync runs CheckForUpdates on a thread-pool thread. CheckForUpdates
 * downloads messages.xml from the message server and keeps the packages for covered targets, with
 * their file URLs made absolute. Unless the check was cancelled, it stores them in the persistent
 * store and records the time of the check. It then raises CheckForUpdatesCompleted on that worker
 * thread. GetAvailableUpdates and AreUpdatesAvailable read only what earlier checks stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.DataAccess.Portable;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess;

namespace Intuit.Spc.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// The updates of an application and some of its components: checked for at the
    /// application's message server, kept in its persistent store
    /// </summary>
    public class UpdateManagerModel
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Built once and reused by every check. It expects a Messages root holding one element per
        /// DeliveryPackage.
        /// </summary>
        private static readonly XmlSerializer sMessagesSerializer = new XmlSerializer(typeof(List<DeliveryPackage>), new XmlRootAttribute("Messages"));

        // Ids of the application (when included) and components the model covers
        private readonly StringCollection mTargetIds = new StringCollection();
        /// <summary>
        /// Written by the caller's thread and read by the worker thread, so it is volatile.
        /// </summary>
        private volatile bool mCancelled;

        public event EventHandler<CheckForUpdatesCompletedEventArgs> CheckForUpdatesCompleted;

        // The application and its enabled components
        public UpdateManagerModel(string applicationId) : this(applicationId, GetEnabledComponentIds(applicationId), true)
        {
        }

        /// <summary>
        /// With includeApp false, only packages for the listed components are covered. A repeated
        /// id does no harm, because ids are only used through Contains.
        /// </summary>
        public UpdateManagerModel(string applicationId, StringCollection componentIds, bool includeApp)
        {
            ApplicationId = applicationId;
            if (includeApp)
            {
                mTargetIds.Add(applicationId);
            }

            foreach (string componentId in componentIds)
            {
                mTargetIds.Add(componentId);
            }
        }

        public string ApplicationId { get; private set; }

        // Checks on a worker thread, then raises CheckForUpdatesCompleted
        public void CheckForUpdatesAsync(bool userInitiated)
        {
            // Cleared before queueing, so a cancel from an earlier check does not carry over.
            mCancelled = false;
            ThreadPool.QueueUserWorkItem(delegate { CheckForUpdates(); });
        }

        public void CancelAsync()
        {
            // Does not stop a download in progress. It only keeps the results from being stored if
            // it comes before the check in CheckForUpdates, and the completed event reports it.
            mCancelled = true;
        }

        // The stored packages of the model's targets that are not installed
        public Collection<UpdatePackage> GetAvailableUpdates()
        {
            Collection<UpdatePackage> updates = new Collection<UpdatePackage>();
            string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(ApplicationId);
            // With no persistent store, the result is an empty collection.
            if (persistentStoreDirectory != null)
            {
                foreach (DeliveryPackage package in new DeliveryPackageDataAccessor(persistentStoreDirectory).GetPackages())
                {
                    if (!package.Installed && mTargetIds.Contains(package.TargetId))
                    {
                        updates.Add(package);
                    }
                }
            }

            return updates;
        }

        // True when updates are available; needsDownload when one of them is ready to download
        public bool AreUpdatesAvailable(out bool needsDownload)
        {
            Collection<UpdatePackage> updates = GetAvailableUpdates();
            needsDownload = false;
            foreach (UpdatePackage package in updates)
            {
                // |= makes one ready package enough. For a Downloaded package and a
                // ReadyToDownload package, needsDownload ends true.
                needsDownload |= package.DownloadPhase == DeliveryPackageDownloadPhase.ReadyToDownload;
            }

            return updates.Count > 0;
        }

        // Sends the recorded download activity to the message server, when the application is a metrics sender
        public void UploadDiagnosticData(bool includeDownloadActivity, bool waitForCompletion)
        {
            ApplicationSettings settings = ConfigurationManager.GetSettings(ApplicationId);
            string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(ApplicationId);
            // With no persistent store, activityFile is null, and File.Exists(null) returns false,
            // so the guard below returns.
            string activityFile = persistentStoreDirectory == null ? null : Path.Combine(persistentStoreDirectory, DeliveryPackageDataAccessor.DownloadActivityFileName);
            // Nothing is sent unless activity was asked for, the application sends metrics, a
            // message server is set and the activity file exists.
            if (!includeDownloadActivity || !settings.IsMetricsSender || settings.MessageServer == null || !File.Exists(activityFile))
            {
                mLog.Debug("No diagnostic data to send for " + ApplicationId);
                return;
            }

            // The upload is named like MACHINE_appId_ followed by the activity file name, and is
            // PUT into the server's folder.
            string name = Environment.MachineName + "_" + ApplicationId + "_" + DeliveryPackageDataAccessor.DownloadActivityFileName;
            new MessageManager().PutData(MessageManager.GetServerUri(settings.MessageServer), name, File.ReadAllBytes(activityFile));
            mLog.Info("Sent diagnostic data " + name + " for " + ApplicationId);
        }

        private void CheckForUpdates()
        {
            // Stays null on success, so the event reports an error only when an exception was
            // caught.
            Exception error = null;
            try
            {
                ApplicationSettings settings = ConfigurationManager.GetSettings(ApplicationId);
                Uri server = MessageManager.GetServerUri(settings.MessageServer);
                string messages = new MessageManager().GetMessages(server);
                List<DeliveryPackage> packages = new List<DeliveryPackage>();
                foreach (DeliveryPackage package in (List<DeliveryPackage>)sMessagesSerializer.Deserialize(new StringReader(messages)))
                {
                    // Packages for targets this model does not cover are dropped.
                    if (mTargetIds.Contains(package.TargetId))
                    {
                        package.ApplicationId = ApplicationId;
                        foreach (ContentFile file in package.FileContent)
                        {
                            // Names in messages.xml are relative to the server
                            file.Url = new Uri(server, file.Url).AbsoluteUri;
                        }

                        packages.Add(package);
                    }
                }

                // Cancellation is checked only here, after the download and parse. A cancel that
                // comes later does not undo storing.
                if (!mCancelled)
                {
                    string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(ApplicationId);
                    int added = new DeliveryPackageDataAccessor(persistentStoreDirectory).AddPackages(packages);
                    // The time of the check is recorded only when the results were stored.
                    new DeliveryTargetBaseDataAccessor(persistentStoreDirectory).SetLastServerCheck(ApplicationId, DateTime.Now);
                    mLog.Info("Checked " + server + " for " + ApplicationId + ": " + added + " new package(s)");
                }
            }
            catch (Exception e)
            {
                // Any failure is caught, so the completed event is still raised, with the
                // exception in it.
                mLog.Error("Check for updates failed for " + ApplicationId, e);
                error = e;
            }

            // The handler is copied first, so an unsubscribe between the check and the call does
            // not leave it null.
            EventHandler<CheckForUpdatesCompletedEventArgs> handler = CheckForUpdatesCompleted;
            if (handler != null)
            {
                // mCancelled is read now, so a cancel that came after storing still reports as
                // cancelled.
                handler(this, new CheckForUpdatesCompletedEventArgs(error, mCancelled));
            }
        }

        private static StringCollection GetEnabledComponentIds(string applicationId)
        {
            StringCollection componentIds = new StringCollection();
            string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(applicationId);
            if (persistentStoreDirectory != null)
            {
                // Enabled components of every application registered in that store are gathered.
                // With no store, the list stays empty.
                foreach (ApplicationDescriptor application in new DeliveryTargetDataAccessor(persistentStoreDirectory).GetRegisteredApplications())
                {
                    foreach (ComponentDescriptor component in application.Components)
                    {
                        if (component.GetEnabled())
                        {
                            componentIds.Add(component.GetComponentId());
                        }
                    }
                }
            }

            return componentIds;
        }
    }
}
