/*
 * Runs lists of file groups as background download jobs and reports on them by job id. An instance
 * built with the groups starts a job and returns a new id. Another instance, built with that id,
 * polls the job through FinalizeBackgroundJob. The two meet in a static job table shared by the
 * whole process, which holds each task until a finalize call finds it completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.DataAccess.Portable;
using Intuit.Spc.Esd.WinClient.Api.Internal.Content;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific
{
    /// <summary>
    /// Downloads groups of files in the background, a job at a time
    /// </summary>
    public class FileManager
    {
        public const string NullJob = "-1";

        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        // The jobs of this process, until they are finalized
        private static readonly Dictionary<string, Task> sJobs = new Dictionary<string, Task>();

        private readonly string mApplicationId;
        /// <summary>
        /// Set only by the groups constructor; Download walks it.
        /// </summary>
        private readonly List<FileGroup> mFileGroups;
        /// <summary>
        /// Set only by the job id constructor; FinalizeBackgroundJob looks it up.
        /// </summary>
        private readonly string mJobId;

        public FileManager(string applicationId, List<FileGroup> fileGroups)
        {
            mApplicationId = applicationId;
            mFileGroups = fileGroups;
        }

        public FileManager(string applicationId, string jobId)
        {
            mApplicationId = applicationId;
            mJobId = jobId;
        }

        // Fetches each file into persistentStoreDirectory/(its group's folder) on a worker thread
        public string DownloadContentInBackground(DownloadMode mode, string persistentStoreDirectory)
        {
            string jobId = Guid.NewGuid().ToString();
            mLog.Debug("Starting job " + jobId + " for " + mApplicationId + " with mode " + mode);
            lock (sJobs)
            {
                // The task is stored under the lock, so a concurrent finalize never sees the table
                // mid-change.
                sJobs[jobId] = Task.Run(() => Download(persistentStoreDirectory));
            }

            return jobId;
        }

        // null for a job this process does not know, false while it runs, true when it is done
        public bool? FinalizeBackgroundJob(out Exception exception)
        {
            exception = null;
            Task job;
            lock (sJobs)
            {
                if (!sJobs.TryGetValue(mJobId, out job))
                {
                    return null;
                }

                if (!job.IsCompleted)
                {
                    return false;
                }

                // Once a completed job is removed, a second finalize for the same id returns null.
                sJobs.Remove(mJobId);
            }

            if (job.Exception != null)
            {
                // A faulted task wraps the thrown exception in an AggregateException; the first
                // inner exception is handed back.
                exception = job.Exception.InnerException;
            }

            return true;
        }

        private void Download(string persistentStoreDirectory)
        {
            foreach (FileGroup group in mFileGroups)
            {
                foreach (ContentFile file in group.Files)
                {
                    // Store C:\Store, group Docs and file a.pdf give C:\Store\Docs\a.pdf. Files
                    // are fetched one at a time, and a throw ends the job without fetching the
                    // rest.
                    FileDownloader.Download(file.Url, Path.Combine(persistentStoreDirectory, group.Directory, file.Name));
                }
            }
        }
    }
}
