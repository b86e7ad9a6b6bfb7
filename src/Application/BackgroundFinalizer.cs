/*
 * Closes out background download jobs recorded in an application's persistent store.
 * PerformBackgroundOperation reads the job ids still in progress for the given targets and asks a
 * FileManager built from each id whether that job has finished. Finished jobs, and jobs whose
 * status cannot be determined, are marked done with the current time. A finished job also gets a
 * download activity record: a success with the full content size, or an error record from
 * CaptureDownloadErrorActivity when the job reported an exception. Jobs still running are left in
 * progress.
 */
using System;
using System.Collections.Generic;

using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess;

using Intuit.Spc.Esd.Client.BusinessLogic.Specific;
using Intuit.Spc.Esd.Client.Common.Logging;

namespace Intuit.Spc.Esd.WinClient.Application
{
    class BackgroundFinalizer : BackgroundWorker
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Delay in seconds is 25 * 60 = 1500 (25 minutes), later than the downloader's default of
        /// 600. A configured FinalizeOffset replaces it outright.
        /// </summary>
        protected override internal uint SecondsPastTimerStart
        {
            get
            {
                uint retVal = 25 * 60;
                uint? offset = OverrideSettings.Instance.FinalizeOffset;
                if (offset != null)
                {
                    mLog.Info("Using the config offset - " + offset.Value);
                    retVal = offset.Value;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Permits the same settings as BackgroundDownloader, Enabled and DownloadOnly.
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

        protected override void PerformBackgroundOperation(string applicationId, DeliveryTarget[] targets)
        {
            string persistenceStore = ApplicationDescriptor.GetExistingPersistentStoreDirectory(applicationId);
            DeliveryPackageDataAccessor accessor = new DeliveryPackageDataAccessor(persistenceStore);
            // Job ids come from the persistent store, filtered by the delivery targets passed in,
            // not from anything held in memory.
            string[] jobIds = accessor.GetDownloadJobsInProgress(targets);

            foreach (string jobId in jobIds)
            {
                try
                {
                    mLog.Debug("Checking job " + jobId);
                    FileManager fileManager = new FileManager(applicationId, jobId);
                    Exception exception;
                    // There are three outcomes. Null means the status could not be determined.
                    // True means the job has ended, with exception set if it ended in error. False
                    // means it is still running.
                    bool? result = fileManager.FinalizeBackgroundJob(out exception);
                    // An unknown status still closes the job, whether or not the package reached
                    // DownloadComplete. The phase check only chooses between a debug log and a
                    // warning, and no activity record is written.
                    if (result == null)
                    {
                        DownloadJob job = accessor.GetDownloadJobById(jobId, applicationId);
                        if (job.DeliveryPackage.DownloadPhase == DeliveryPackageDownloadPhase.DownloadComplete)
                        {
                            // Something went wrong - we don't know the status, but files are there, 
                            mLog.Debug("Can't determine status of Job " + jobId + ", but somehow the files are there");
                        }
                        else
                        {
                            // Something went wrong - we don't know the status, and files aren't there
                            mLog.Warning("Can't determine status of Job " + jobId + ", and the files aren't there either");
                        }
                        accessor.FinishDownloadJob(jobId, DateTime.Now);
                    }
                    else if (result.Value == true)
                    {
                        // Completed
                        mLog.Debug("Job " + jobId + " completed ");
                        // Activity is logged only when FinishDownloadJob returns true. The job is
                        // read back after that call, so its FinishDateTime is taken after the
                        // finish was recorded.
                        if (accessor.FinishDownloadJob(jobId, DateTime.Now) == true)
                        {
                            DownloadJob job = accessor.GetDownloadJobById(jobId, applicationId);
                            // Succeeded. log it..
                            if (exception == null)
                            {
                                ApplicationSettings settings = new ApplicationSettings(applicationId);
                                // The success record uses error code 0 and no exception or
                                // message. Its byte count is the package's full ContentSizeInBytes
                                // rather than a measured amount.
                                accessor.LogDownloadActivity(job.DeliveryPackage, job.StartDateTime, job.FinishDateTime, 0, null, null, null, job.DeliveryPackage.ContentSizeInBytes, null, null, false, settings.IsMetricsSender);
                            }
                            else
                            {
                                CaptureDownloadErrorActivity(accessor, job, exception);
                            }
                        }
                    }
                    else
                    {
                        // Wait some more
                        mLog.Debug("Job " + jobId + " is still going.");
                    }
                }
                catch (Exception ex)
                {
                    // Each job has its own try block, so a failure on one job is logged and the
                    // remaining jobs are still processed.
                    mLog.Error("There's a problem with Job " + jobId, ex);
                }
            }
        }

        /// <summary>
        /// The byte count, remote and local names and error code come from a DownloadException when
        /// the exception is one. Otherwise they stay 0 or null. The finish time recorded is the
        /// current time, not the job's stored FinishDateTime.
        /// </summary>
        private void CaptureDownloadErrorActivity(DeliveryPackageDataAccessor accessor, DownloadJob job, Exception ex)
        {
            long bytesRecv = 0;
            string localName = null;
            string remoteName = null;

            int? errorCode = null;
            DownloadException de = ex as DownloadException;

            if (de != null)
            {
                bytesRecv = de.BytesTransferred;
                localName = de.LocalName;
                remoteName = de.RemoteName;
                errorCode = de.ErrorCode;
            }
            // The metrics flag comes from the settings of the package's own application id.
            ApplicationSettings settings = new ApplicationSettings(job.DeliveryPackage.ApplicationId);
            accessor.LogDownloadActivity(
                                        job.DeliveryPackage,
                                        job.StartDateTime,
                                        DateTime.Now,
                                        errorCode,
                                        ex,
                                        ex.Message,
                                        ex.StackTrace,
                                        bytesRecv,
                                        remoteName,
                                        localName,
                                        false,
                                        settings.IsMetricsSender);
        }
    }
}
