/*
 * Describes a registered application and finds registered applications on disk. A new descriptor
 * counts as installed and active and starts with an empty, non-null component list. The static
 * helpers find an application's data directory through ClientDirectoryUtilities and read it with
 * DeliveryTargetDataAccessor. IsRegistered needs both a directory and an application read from it,
 * while GetAllRegisteredApplications walks every subdirectory of the client data directory and
 * gathers what each one yields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intuit.Spc.Esd.Client.Common.Utilities;
using Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess;

namespace Intuit.Spc.Esd.WinClient.Api
{
    /// <summary>
    /// An application registered with the client, as kept in Data/(ApplicationId)/Application.xml
    /// </summary>
    public class ApplicationDescriptor : DeliveryTarget
    {
        public ApplicationDescriptor()
        {
            Installed = true;
            Active = true;
            Components = new List<ComponentDescriptor>();
        }

        public string ApplicationId { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool SharedDownloadsFeatureEnabled { get; set; }

        public bool Installed { get; set; }

        public bool Active { get; set; }

        // null until this machine checks the message server for the application
        public DateTime? LastServerCheck { get; set; }

        public List<ComponentDescriptor> Components { get; set; }

        /// <summary>
        /// Lets the package accessor match open download jobs to this application by comparing
        /// TargetId values.
        /// </summary>
        internal override string TargetId
        {
            get { return ApplicationId; }
        }

        public bool IsInstalled()
        {
            return Installed;
        }

        public bool IsRegistered()
        {
            return IsRegistered(ApplicationId);
        }

        public bool IsActive()
        {
            return Active;
        }

        public static bool IsRegistered(string applicationId)
        {
            string persistentStoreDirectory = GetExistingPersistentStoreDirectory(applicationId);
            // Short-circuits, so no accessor is built on a null directory; the accessor yields
            // zero or one application, so Length > 0 means one was read.
            return persistentStoreDirectory != null && new DeliveryTargetDataAccessor(persistentStoreDirectory).GetRegisteredApplications().Length > 0;
        }

        // null when the application has no persistent store
        public static string GetExistingPersistentStoreDirectory(string applicationId)
        {
            return ClientDirectoryUtilities.FindApplicationDataDirectory(applicationId);
        }

        public static List<ApplicationDescriptor> GetAllRegisteredApplications()
        {
            List<ApplicationDescriptor> applications = new List<ApplicationDescriptor>();
            // Every subdirectory is read whatever its name; each adds whatever the accessor
            // returns for it, zero or one application.
            foreach (string directory in Directory.GetDirectories(ClientDirectoryUtilities.GetDataFileDirectory()))
            {
                applications.AddRange(new DeliveryTargetDataAccessor(directory).GetRegisteredApplications());
            }

            return applications;
        }
    }
}
