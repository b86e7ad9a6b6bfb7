/*
 * A single shared instance walks the open cached-file jobs on a pool thread, downloading each one
 * and marking it done. Start clears the stopped flag and queues a pass, and ProcessJobs can queue
 * further passes. Stop is checked only between jobs, so a download already under way still
 * finishes.
 */
using System;
using System.Reflection;
using System.Threading;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.DataAccess;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    /// <summary>
    /// Fetches the files of the open cached-file jobs into the global file cache
    /// </summary>
    public class CachedFileJobProcessor
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly CachedFileJobProcessor sInstance = new CachedFileJobProcessor();

        private readonly object mProcessLock = new object();
        /// <summary>
        /// Starts true, so a pass returns before its first job until Start is called.
        /// </summary>
        private volatile bool mStopped = true;

        public static CachedFileJobProcessor Instance
        {
            get { return sInstance; }
        }

        public void Start()
        {
            mStopped = false;
            ProcessJobs();
        }

        public void Stop()
        {
            mStopped = true;
        }

        // Processes the open jobs on a worker thread
        public void ProcessJobs()
        {
            ThreadPool.QueueUserWorkItem(delegate { Process(); });
        }

        private void Process()
        {
            // Serializes passes: a second queued pass waits, then reloads the open jobs, which
            // picks up any added in the meantime.
            lock (mProcessLock)
            {
                CachedFileJobDataAccessor accessor = new CachedFileJobDataAccessor();
                GlobalFileCache cache = new GlobalFileCache();
                foreach (CachedFileJob job in accessor.GetOpenJobs())
                {
                    if (mStopped)
                    {
                        return;
                    }

                    try
                    {
                        FileDownloader.Download(job.Url, cache.GetPath(job.FileName));
                        // Reached only when the download did not throw, so a failed job stays open
                        // and is retried by the next pass.
                        accessor.FinishJob(job.JobId);
                        mLog.Info("Cached " + job.FileName + " from " + job.Url);
                    }
                    catch (Exception e)
                    {
                        mLog.Error("Cached file job " + job.JobId + " failed", e);
                    }
                }
            }
        }
    }
}
