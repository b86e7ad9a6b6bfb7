/*
 * Keeps a persistent store's package list, download job list and download activity log as three
 * XML files, and moves packages through their download phases. New packages enter as
 * ReadyToDownload. StartDownloadJob records an open job and marks its package Downloading.
 * FinishDownloadJob closes the job and sets the package to DownloadComplete if every file is
 * present at its listed size, and back to ReadyToDownload otherwise. Each writing method does its
 * load, change and save inside a lock on XmlStore.SyncRoot, so writers that share that lock do not
 * overwrite each other's changes; the queries load without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.WinClient.Api.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.Content;
using Intuit.Spc.Esd.WinClient.Api.Updates;

namespace Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess
{
    /// <summary>
    /// The packages of a persistent store, their download jobs and the download activity
    /// </summary>
    public class DeliveryPackageDataAccessor
    {
        internal const string DownloadActivityFileName = "DownloadActivity.xml";

        /// <summary>
        /// Also the root under which HasAllFiles looks for package files.
        /// </summary>
        private readonly string mPersistentStoreDirectory;
        private readonly string mPackagesFile;
        private readonly string mJobsFile;

        public DeliveryPackageDataAccessor(string persistentStoreDirectory)
        {
            mPersistentStoreDirectory = persistentStoreDirectory;
            mPackagesFile = Path.Combine(persistentStoreDirectory, "Packages.xml");
            mJobsFile = Path.Combine(persistentStoreDirectory, "DownloadJobs.xml");
        }

        internal List<DeliveryPackage> GetPackages()
        {
            return XmlStore.Load<List<DeliveryPackage>>(mPackagesFile);
        }

        // Stores the packages not known yet, ready to download; returns how many
        internal int AddPackages(List<DeliveryPackage> packages)
        {
            // Held from load to save so that another writer cannot save in between and then have
            // its change overwritten.
            lock (XmlStore.SyncRoot)
            {
                List<DeliveryPackage> stored = GetPackages();
                int added = 0;
                foreach (DeliveryPackage package in packages)
                {
                    // Example: stored A, B and incoming B, C adds only C and returns 1, and B
                    // keeps its stored phase. A UniqueId repeated within packages is added once,
                    // because each addition joins the list being searched.
                    if (!stored.Exists(p => p.UniqueId == package.UniqueId))
                    {
                        package.DownloadPhase = DeliveryPackageDownloadPhase.ReadyToDownload;
                        stored.Add(package);
                        added++;
                    }
                }

                XmlStore.Save(mPackagesFile, stored);
                return added;
            }
        }

        internal void SetInstalled(string uniqueId)
        {
            lock (XmlStore.SyncRoot)
            {
                List<DeliveryPackage> packages = GetPackages();
                // Only the Installed flag changes; the package's download phase stays as it was.
                packages.Find(p => p.UniqueId == uniqueId).Installed = true;
                XmlStore.Save(mPackagesFile, packages);
            }
        }

        public void StartDownloadJob(DeliveryPackage package, string jobId)
        {
            lock (XmlStore.SyncRoot)
            {
                DownloadJob job = new DownloadJob();
                job.JobId = jobId;
                job.PackageId = package.UniqueId;
                job.StartDateTime = DateTime.Now;
                List<DownloadJob> jobs = XmlStore.Load<List<DownloadJob>>(mJobsFile);
                jobs.Add(job);
                XmlStore.Save(mJobsFile, jobs);

                // The caller's package object is left unchanged; the phase is set on the stored
                // copy found by UniqueId.
                List<DeliveryPackage> packages = GetPackages();
                packages.Find(p => p.UniqueId == package.UniqueId).DownloadPhase = DeliveryPackageDownloadPhase.Downloading;
                XmlStore.Save(mPackagesFile, packages);
            }
        }

        // The open jobs of the targets' packages
        public string[] GetDownloadJobsInProgress(DeliveryTarget[] targets)
        {
            // Runs without the lock and reads whatever was last saved. A job counts when it has no
            // finish time, its package is still listed, and that package's TargetId matches one of
            // the targets; an empty targets array gives an empty result.
            List<DeliveryPackage> packages = GetPackages();
            List<string> jobIds = new List<string>();
            foreach (DownloadJob job in XmlStore.Load<List<DownloadJob>>(mJobsFile))
            {
                DeliveryPackage package = packages.Find(p => p.UniqueId == job.PackageId);
                if (job.FinishDateTime == null && package != null && Array.Exists(targets, t => t.TargetId == package.TargetId))
                {
                    jobIds.Add(job.JobId);
                }
            }

            return jobIds.ToArray();
        }

        public DownloadJob GetDownloadJobById(string jobId, string applicationId)
        {
            // Takes the first job with this JobId, or null if there is none. The package is
            // attached from Packages.xml because DeliveryPackage is not saved with the job; it
            // stays null when no package has that id.
            DownloadJob job = XmlStore.Load<List<DownloadJob>>(mJobsFile).Find(j => j.JobId == jobId);
            if (job != null)
            {
                job.DeliveryPackage = GetPackages().Find(p => p.UniqueId == job.PackageId);
            }

            return job;
        }

        // Closes an open job: its package is downloaded when all its files are there, else ready to download again
        public bool FinishDownloadJob(string jobId, DateTime finishDateTime)
        {
            lock (XmlStore.SyncRoot)
            {
                List<DownloadJob> jobs = XmlStore.Load<List<DownloadJob>>(mJobsFile);
                DownloadJob job = jobs.Find(j => j.JobId == jobId);
                // An unknown or already finished job returns false without writing, so finishing
                // the same job twice keeps the first finish time.
                if (job == null || job.FinishDateTime != null)
                {
                    return false;
                }

                job.FinishDateTime = finishDateTime;
                XmlStore.Save(mJobsFile, jobs);

                List<DeliveryPackage> packages = GetPackages();
                DeliveryPackage package = packages.Find(p => p.UniqueId == job.PackageId);
                package.DownloadPhase = HasAllFiles(package) ? DeliveryPackageDownloadPhase.DownloadComplete : DeliveryPackageDownloadPhase.ReadyToDownload;
                XmlStore.Save(mPackagesFile, packages);
                return true;
            }
        }

        /// <summary>
        /// From exception, only the type's full name is recorded; the message and stack trace come
        /// in as separate arguments. The record is built outside the lock, which covers only the
        /// load, append and save of the log.
        /// </summary>
        public void LogDownloadActivity(DeliveryPackage package, DateTime startDateTime, DateTime? finishDateTime, int? errorCode, Exception exception, string message, string stackTrace, long bytesTransferred, string remoteName, string localName, bool fromPeer, bool isMetricsSender)
        {
            DownloadActivity activity = new DownloadActivity();
            activity.PackageId = package.UniqueId;
            activity.StartDateTime = startDateTime;
            activity.FinishDateTime = finishDateTime;
            activity.ErrorCode = errorCode;
            activity.ExceptionType = exception == null ? null : exception.GetType().FullName;
            activity.Message = message;
            activity.StackTrace = stackTrace;
            activity.BytesTransferred = bytesTransferred;
            activity.RemoteName = remoteName;
            activity.LocalName = localName;
            activity.FromPeer = fromPeer;
            activity.IsMetricsSender = isMetricsSender;

            string activityFile = Path.Combine(mPersistentStoreDirectory, DownloadActivityFileName);
            lock (XmlStore.SyncRoot)
            {
                List<DownloadActivity> activities = XmlStore.Load<List<DownloadActivity>>(activityFile);
                activities.Add(activity);
                XmlStore.Save(activityFile, activities);
            }
        }

        private bool HasAllFiles(DeliveryPackage package)
        {
            foreach (ContentFile file in package.FileContent)
            {
                // Each file is looked for in the package's subdirectory under the store. It counts
                // as missing when it is absent or its length differs from the listed Size. A
                // package that lists no files counts as complete.
                FileInfo info = new FileInfo(Path.Combine(mPersistentStoreDirectory, package.GetFilesSubDirectory(), file.Name));
                if (!info.Exists || info.Length != file.Size)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
