/*
 * Keeps every cached-file job in one XML list under the data folder. New jobs get fresh GUID ids,
 * and finished ones are flagged done rather than removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.Client.Common.Utilities;

namespace Intuit.Spc.Esd.Client.DataAccess
{
    /// <summary>
    /// The cached-file jobs, kept in the data folder
    /// </summary>
    public class CachedFileJobDataAccessor
    {
        private readonly string mFile = Path.Combine(ClientDirectoryUtilities.GetDataFileDirectory(), "CachedFileJobs.xml");

        public string AddJob(string url, string fileName)
        {
            CachedFileJob job = new CachedFileJob();
            job.JobId = Guid.NewGuid().ToString();
            job.Url = url;
            job.FileName = fileName;
            // Holding the store lock across load, add and save keeps two adds in this process from
            // dropping each other's job.
            lock (XmlStore.SyncRoot)
            {
                List<CachedFileJob> jobs = XmlStore.Load<List<CachedFileJob>>(mFile);
                jobs.Add(job);
                XmlStore.Save(mFile, jobs);
            }

            return job.JobId;
        }

        public List<CachedFileJob> GetOpenJobs()
        {
            // A missing file loads as an empty list, which gives no open jobs.
            return XmlStore.Load<List<CachedFileJob>>(mFile).FindAll(j => !j.Done);
        }

        public void FinishJob(string jobId)
        {
            lock (XmlStore.SyncRoot)
            {
                List<CachedFileJob> jobs = XmlStore.Load<List<CachedFileJob>>(mFile);
                jobs.Find(j => j.JobId == jobId).Done = true;
                XmlStore.Save(mFile, jobs);
            }
        }
    }
}
