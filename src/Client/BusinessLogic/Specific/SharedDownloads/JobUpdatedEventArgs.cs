/*
 * Event data carrying only a job id, set once in the constructor.
 */
using System;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    public class JobUpdatedEventArgs : EventArgs
    {
        public JobUpdatedEventArgs(string esdJobId)
        {
            EsdJobId = esdJobId;
        }

        public string EsdJobId { get; private set; }
    }
}
