/*
 * Starts background downloads of update packages for an application. PerformBackgroundOperation
 * asks the update model whether a download is needed. If so, DownloadUpdatesInBackground walks the
 * available packages and starts a FileManager job for each one that is ready. It then stores each
 * returned job id through a DeliveryPackageDataAccessor over the application's persistent store.
 * BackgroundFinalizer later reads job ids back from such a store and closes them out.
 */
using System.Collections.ObjectModel;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Spc.Esd.WinClient.Api.Updates.Advanced;

using Intuit.Spc.Esd.Client.BusinessLogic.Specific;
using Intuit.Spc.Esd.Client.Common.Logging;

using System.Collections.Generic;
using System;

namespace Intuit.Spc.Esd.WinClient.Application
{
    class BackgroundDownloader : BackgroundWorker
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public BackgroundDownloader() : base()
        {
            mLog.Method(System.Reflection.MethodBase.GetCurrentMethod());           
        }

        /// <summary>
        /// Delay in seconds is 600 (ten minutes) by default. A configured DownloadOffset replaces
        /// it outright, so an offset of 60 returns 60.
        /// </summary>
        protected override internal uint SecondsPastTimerStart
        {
            get
            {
                uint retVal = 600;
                uint? offset = OverrideSettings.Instance.DownloadOffset;
                if (offset != null)
                {
                    mLog.Info("Using the config offset - " + offset.Value);
                    retVal = offset.Value;
                }
                return retVal;
            }
        }


        /// <summary>
        /// Lists Enabled and DownloadOnly as the automatic update settings this worker's operation
        /// is permitted for. A new list is built on every read.
        /// </summary>
        protected override List<AutomaticUpdateSetting> AutoUpdateSettingsOperationPermittedFor
        {
            get
            {
                List<AutomaticUpdateSetting> settings = new List<AutomaticUpdateSetting>();
                settings.Add(AutomaticUpdateSetting.Enabled);
                settings.Add(AutomaticUpdateSetting.DownloadOnly);
                return settings;
            }
        }
        /// <summary>
        /// There are two gates. If AreUpdatesAvailable returns false, nothing is downloaded. If it
        /// returns true but sets available to false, nothing is downloaded either. Only true with
        /// available true reaches DownloadUpdatesInBackground.
        /// </summary>
        protected override void PerformBackgroundOperation(string applicationId, DeliveryTarget[] targets)
        {
            UpdateManagerModel model = GetUpdateManagerModel(applicationId, targets);
            bool available;

            // Check for the availbility of an update
            bool retVal = model.AreUpdatesAvailable(out available);

            // if available, check to see if it has been downloaded, and if not, proceed with the download..
            if (retVal == false)
            {
                mLog.Debug("There is nothing available at the moment");
                return;
            }
            if (available == false)
            {
                mLog.Debug("An install is available but it's already downloaded");
                return;
            }

            mLog.Debug("******** Something needs downloading ********");
            DownloadUpdatesInBackground(model);
            mLog.Debug("******** Finished DownloadUpdatesInBackground call ********");
        }

        /// <summary>
        /// Each package is handled in its own try block, so an exception on one package is logged
        /// and the loop moves on. Packages that are not DeliveryPackage instances are skipped with
        /// a warning. Packages whose DownloadPhase is anything other than ReadyToDownload are
        /// passed over silently.
        /// </summary>
        private void DownloadUpdatesInBackground(UpdateManagerModel model)
        {
            mLog.Debug("Downloading updates for " + model.ApplicationId);
            // The same store directory backs the accessor and is also handed to every download job
            // started below.
            string persistenceStore = ApplicationDescriptor.GetExistingPersistentStoreDirectory(model.ApplicationId);
            DeliveryPackageDataAccessor accessor = new DeliveryPackageDataAccessor(persistenceStore);

            Collection<UpdatePackage> packageList = model.GetAvailableUpdates();
            foreach (UpdatePackage package in packageList)
            {
                try
                {
                    DeliveryPackage deliveryPackage = package as DeliveryPackage;
                    if (deliveryPackage == null)
                    {                        
                        mLog.Warning("Unknown package type: " + package.GetType().FullName);

                        continue;
                    }

                    if (deliveryPackage.DownloadPhase == DeliveryPackageDownloadPhase.ReadyToDownload)
                    {
                        string jobId = DownloadUpdatesInBackground(deliveryPackage, persistenceStore);
                        // FileManager.NullJob means no job was created. In that case nothing is
                        // recorded for the package.
                        if (jobId == FileManager.NullJob)
                        {
                            mLog.Error("Phase was DeliveryPackageDownloadPhase.ReadyToDownload, but returned job id was -1");
                            continue;
                        }
                        // Stores the job id with the package in the persistent store.
                        // BackgroundFinalizer reads job ids from a store like this with
                        // GetDownloadJobsInProgress.
                        accessor.StartDownloadJob(deliveryPackage, jobId);
                    }
                }
                catch (Exception ex)
                {
                    mLog.Error("Error processing " + package.InternalName, ex);
                }
            }
        }

        /// <summary>
        /// Builds one FileGroup holding all of the package's FileContent under the package's files
        /// subdirectory. It starts a background download for that group and returns the job id
        /// string, which the caller compares against FileManager.NullJob.
        /// </summary>
        private string DownloadUpdatesInBackground(DeliveryPackage package, string persistenceStore)
        {
            mLog.Debug("Getting content..");
            mLog.Info("Downloading " + package.DisplayTitle);
            mLog.Debug("Summary = " + package.Summary);
            mLog.Debug("InternalName = " + package.InternalName);
            mLog.Debug("Domain = " + package.Domain);
            mLog.Debug("MajorVersion = " + package.MajorVersion);
            mLog.Debug("MinorVersion = " + package.MinorVersion);
            mLog.Debug("PublishingPhase = " + package.PublishingPhase.ToString());

            List<FileGroup> fileGroups = new List<FileGroup>();
            string newDirectory = package.GetFilesSubDirectory();
            fileGroups.Add(new FileGroup(newDirectory, package.FileContent));
            FileManager fileManager = new FileManager(package.ApplicationId, fileGroups);

            // Every package may come from peers or the server, except one marked
            // UpdateImportance.Critical, which is fetched from the server only.
            Client.DataAccess.Portable.DownloadMode mode = Client.DataAccess.Portable.DownloadMode.PeersOrServer;

            if (package.Importance == UpdateImportance.Critical)
            {
                mode = Client.DataAccess.Portable.DownloadMode.ServerOnly;
            }
            mLog.Debug("Requesting download with mode = " + mode.ToString());
            string jobId = fileManager.DownloadContentInBackground(mode, persistenceStore);

            mLog.Debug("Obtained Jobid " + jobId);
            return jobId;
        }
    }
}
