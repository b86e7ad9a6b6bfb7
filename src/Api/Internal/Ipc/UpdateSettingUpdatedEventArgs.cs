/*
 * Event data naming the application whose automatic update setting was just saved.
 */
using System;

namespace Intuit.Spc.Esd.WinClient.Api.Internal.Ipc
{
    public class UpdateSettingUpdatedEventArgs : EventArgs
    {
        public UpdateSettingUpdatedEventArgs(string applicationId)
        {
            ApplicationId = applicationId;
        }

        public string ApplicationId { get; private set; }
    }
}
