/*
 * Holds an application's update settings, read from and written to XML through XmlStore in the
 * application's data directory. The public constructor loads the saved file and copies its values
 * one by one into the new instance, which also keeps the application id so Save and
 * LastServerCheck can find the directory again. When the application has no data directory, the
 * constructor returns with default values and an empty component list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.Client.DataAccess.Portable;

namespace Intuit.Spc.Esd.WinClient.Api.Configuration
{
    /// <summary>
    /// An application's settings, kept in Data/(ApplicationId)/Settings.xml
    /// </summary>
    public class ApplicationSettings
    {
        private const string SettingsFileName = "Settings.xml";

        /// <summary>
        /// A private field, so it is not part of the saved XML; the copy made by XmlStore.Load has
        /// no id, and only an instance from the public constructor can find its directory.
        /// </summary>
        private readonly string mApplicationId;

        private ApplicationSettings()
        {
            // Keeps Components non-null for an application that has no saved settings.
            Components = new List<ComponentSettings>();
        }

        public ApplicationSettings(string applicationId) : this()
        {
            mApplicationId = applicationId;
            string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(applicationId);
            if (persistentStoreDirectory == null)
            {
                return;
            }

            // The values reach this object by copying from a loaded instance. A property added to
            // the class must also be copied here, or it is lost on load.
            ApplicationSettings saved = XmlStore.Load<ApplicationSettings>(Path.Combine(persistentStoreDirectory, SettingsFileName));
            ClientVersion = saved.ClientVersion;
            AutoUpdateSetting = saved.AutoUpdateSetting;
            AutoInstallSchedule = saved.AutoInstallSchedule;
            MessageServer = saved.MessageServer;
            SharedDownloadsServer = saved.SharedDownloadsServer;
            SharedDownloadsClient = saved.SharedDownloadsClient;
            IsMetricsSender = saved.IsMetricsSender;
            Components = saved.Components;
        }

        // The version of the client the application works with
        public string ClientVersion { get; set; }

        public AutomaticUpdateSetting AutoUpdateSetting { get; set; }

        // null: no automatic installs
        public AutoInstallSchedule AutoInstallSchedule { get; set; }

        // The message server's URL (a folder, holding messages.xml)
        public string MessageServer { get; set; }

        public bool SharedDownloadsServer { get; set; }

        public bool SharedDownloadsClient { get; set; }

        public bool IsMetricsSender { get; set; }

        public List<ComponentSettings> Components { get; set; }

        /// <summary>
        /// Read from the application's store on each access rather than from Settings.xml; null
        /// when the application has no data directory.
        /// </summary>
        [XmlIgnore]
        public DateTime? LastServerCheck
        {
            get
            {
                string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(mApplicationId);
                return persistentStoreDirectory == null ? null : new DeliveryTargetBaseDataAccessor(persistentStoreDirectory).GetLastServerCheck(mApplicationId);
            }
        }

        [XmlIgnore]
        public TimeSpan? TimeSinceLastServerCheck
        {
            // Lifted subtraction: a null LastServerCheck gives null. Example: a check at 08:00
            // read at 10:30 gives 02:30:00.
            get { return DateTime.Now - LastServerCheck; }
        }

        // Saves a change a client made
        internal void Save()
        {
            // Writes this whole instance over Settings.xml, so values the caller did not touch are
            // saved as they were loaded; ElevatedUtilities calls it after changing
            // AutoUpdateSetting.
            string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(mApplicationId);
            XmlStore.Save(Path.Combine(persistentStoreDirectory, SettingsFileName), this);
        }
    }
}
