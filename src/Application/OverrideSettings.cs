/*
 * Holds optional timing overrides for the background workers and reports changes to the override
 * file. The static constructor calls Initialize, which sets the single shared instance. That
 * instance is either deserialized from OverrideSettings.xml in the log file directory or created
 * empty. Each instance watches that file and raises Changed on a create, change, delete or rename;
 * UpdateServicePlugin responds by calling Initialize again. Every offset and Mode getter prefers a
 * value set on the instance, as loaded from the XML file, and otherwise falls back to the
 * application configuration.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

using Intuit.Spc.Esd.Client.Common.Utilities;
using Intuit.Spc.Esd.Client.Common.Logging;


namespace Intuit.Spc.Esd.WinClient.Application
{
    [System.CLSCompliant(false)]
    public class OverrideSettings
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string OverrideFileName = "OverrideSettings.xml";

        private FileSystemWatcher mFileSystemWatcher;

        /// <summary>
        /// Raised from the FileSystemWatcher's event threads, not from the thread that created the
        /// instance.
        /// </summary>
        public event EventHandler<EventArgs> Changed;
        private static OverrideSettings mInstance;

        private uint? mDownloadOffset;
        private uint? mInstallOffset;
        private uint? mFinalizeOffset;
        private uint? mCheckOffset;

        private OverrideMode mMode;

        private OverrideSettings()
        {
            mFileSystemWatcher = new FileSystemWatcher();
            mFileSystemWatcher.Path = OverrideDirectory;
            mFileSystemWatcher.Filter = OverrideFileName;
            mFileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            mFileSystemWatcher.Changed += new FileSystemEventHandler(mFileSystemWatcher_Changed);
            mFileSystemWatcher.Created += new FileSystemEventHandler(mFileSystemWatcher_Changed);
            mFileSystemWatcher.Deleted += new FileSystemEventHandler(mFileSystemWatcher_Changed);
            mFileSystemWatcher.Renamed += new RenamedEventHandler(mFileSystemWatcher_Renamed);
            mFileSystemWatcher.EnableRaisingEvents = true;
        }

        static OverrideSettings()
        {
            Initialize();
        }

        /// <summary>
        /// Replaces Instance on every call, so handlers attached to Changed on the previous
        /// instance are not carried over. A read failure is logged and yields an empty instance.
        /// That instance still watches the file, so a later edit raises Changed and can trigger a
        /// fresh read.
        /// </summary>
        public static void Initialize()
        {
            string settingsFileName = System.IO.Path.Combine(OverrideDirectory, OverrideFileName);
            mLog.Debug("Checking " + settingsFileName);
            if (File.Exists(settingsFileName))
            {
                mLog.Info("Overriding background behavior");
                XmlSerializer serializer = new XmlSerializer(typeof(OverrideSettings));
                try
                {
                    // FileShare.ReadWrite lets the file be read while another process holds it
                    // open for writing.
                    using (FileStream fs = new FileStream(settingsFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        mInstance = (OverrideSettings)serializer.Deserialize(fs);
                    }
                }
                catch (Exception e)
                {
                    // Read again when the file changes
                    mLog.Error("Failed to read " + settingsFileName, e);
                    mInstance = new OverrideSettings();
                }
            }
            else
            {
                mInstance = new OverrideSettings();
            }
        }

        /// <summary>
        /// Both watcher handlers swallow every exception a Changed subscriber throws, so none
        /// escapes onto the watcher's thread.
        /// </summary>
        private void mFileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                OnChanged();
            }
            catch (Exception)
            {
            }
        }

        private void mFileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                OnChanged();
            }
            catch (Exception)
            {
            }
        }

        private void OnChanged()
        {
            mLog.Debug("OverrideSettings changed");
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot lead to a null invocation.
            EventHandler<EventArgs> handler = Changed;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }


        public static OverrideSettings Instance
        {
            get { return mInstance; }
        }

        public static string OverrideDirectory
        {
            get
            {
                return ClientDirectoryUtilities.GetLogFileDirectory();
            }
        }

        /// <summary>
        /// All four offsets follow the same rule. A value from the XML file wins; otherwise the app
        /// setting is parsed. A missing or empty setting gives null and "90" gives 90. A negative
        /// or non-numeric value makes uint.Parse throw.
        /// </summary>
        public uint? DownloadOffset
        {
            get
            {
                if (mDownloadOffset != null)
                    return mDownloadOffset;
                return GetOffset("Intuit.Esd.DownloadOffset");
            }
            set { mDownloadOffset = value; }
        }

        public uint? InstallOffset
        {
            get
            {
                if (mInstallOffset != null)
                    return mInstallOffset;
                return GetOffset("Intuit.Esd.InstallOffset");
            }
            set { mInstallOffset = value; }
        }

        public uint? FinalizeOffset
        {
            get
            {
                if (mFinalizeOffset != null)
                    return mFinalizeOffset;
                return GetOffset("Intuit.Esd.FinalizeOffset");
            }
            set { mFinalizeOffset = value; }
        }

        public uint? CheckOffset
        {
            get
            {
                if (mCheckOffset != null)
                    return mCheckOffset;
                return GetOffset("Intuit.Esd.CheckOffset");
            }
            set { mCheckOffset = value; }
        }

        /// <summary>
        /// OverrideMode.None counts as unset. In that case the app setting
        /// Intuit.Esd.OverrideEnabled decides, and "true" in any letter case yields Timing.
        /// </summary>
        public OverrideMode Mode
        {
            get
            {
                if (mMode != OverrideMode.None)
                    return mMode;
                string enabled = ConfigurationManager.AppSettings.Get("Intuit.Esd.OverrideEnabled");
                if (enabled != null && enabled.ToLower() == "true")
                    return OverrideMode.Timing;
                return OverrideMode.None;
            }
            set { mMode = value; }
        }

        private static uint? GetOffset(string key)
        {
            string value = ConfigurationManager.AppSettings.Get(key);
            if (value != null && value.Length!=0)
                return uint.Parse(value);
            return null;
        }
    }
}
