/*
 * Event data naming one application id, set once in the constructor; CachedFileClientService
 * raises it after saving settings.
 */
using System;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    public class SharedDownloadsSettingsUpdatedEventArgs : EventArgs
    {
        public SharedDownloadsSettingsUpdatedEventArgs(string applicationId)
        {
            ApplicationId = applicationId;
        }

        public string ApplicationId { get; private set; }
    }
}
