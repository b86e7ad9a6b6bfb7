using System;
using System.IO;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.WinClient.Api;

namespace Intuit.Spc.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// The registered application of a persistent store, with its last server check
    /// </summary>
    public class DeliveryTargetBaseDataAccessor
    {
        private readonly string mApplicationFile;

        public DeliveryTargetBaseDataAccessor(string persistentStoreDirectory)
        {
            mApplicationFile = Path.Combine(persistentStoreDirectory, "Application.xml");
        }

        // null when this machine never checked the message server for the application
        public DateTime? GetLastServerCheck(string applicationId)
        {
            ApplicationDescriptor application = LoadApplication(applicationId);
            return application == null ? null : application.LastServerCheck;
        }

        public void SetLastServerCheck(string applicationId, DateTime lastServerCheck)
        {
            lock (XmlStore.SyncRoot)
            {
                ApplicationDescriptor application = LoadApplication(applicationId);
                application.LastServerCheck = lastServerCheck;
                XmlStore.Save(mApplicationFile, application);
            }
        }

        // null when the store holds no such application
        protected ApplicationDescriptor LoadApplication(string applicationId)
        {
            if (!File.Exists(mApplicationFile))
            {
                return null;
            }

            ApplicationDescriptor application = XmlStore.Load<ApplicationDescriptor>(mApplicationFile);
            return applicationId == null || application.ApplicationId == applicationId ? application : null;
        }
    }
}
