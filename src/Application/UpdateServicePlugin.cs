/*
 * Hosts the update service and starts and stops its components together. It owns the IPC remoting
 * server, the background update checker, downloader, finalizer and installer, and the shared
 * downloads server. Start also subscribes to update-setting changes from ElevatedUtilities and to
 * OverrideSettings.Changed. A change in an application's update preference queues an update check
 * on the thread pool; when the check completes, the downloader runs at once. A change to the
 * override file stops everything, reloads the overrides and starts again.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;

using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Internal.Ipc;
using Intuit.Spc.Esd.WinClient.Api.Updates.Advanced;

using Intuit.Spc.Esd.Client.Common.Utilities;
using Intuit.Spc.Esd.Client.Common.Logging;

using Intuit.Spc.Esd.WinClient.Application.UpdateService;

using Intuit.Spc.Esd.WinClient.Ipc.Remoting;

using Intuit.Spc.Esd.Core.Portable.Logging;

namespace Intuit.Spc.Esd.WinClient.Application
{
    public class UpdateServicePlugin : ServicePlugin
    {
        /// <summary>
        /// Static, but assigned in the constructor by InitializeLogging. It is null until the first
        /// instance is built and stays null if creating the logger fails.
        /// </summary>
        private static ClientLogger mLog;
        private string mAssemblyVersion;

        private IpcRemotingServer mIpcRemotingServer;
        private BackgroundDownloader mBackgroundDownloader;
        private BackgroundFinalizer mBackgroundFinalizer;
        private BackgroundUpdateChecker mBackgroundUpdateChecker;
        private BackgroundInstaller mBackgroundInstaller;
        private SharedDownloadsServer mSharedDownloadsServer;

        /// <summary>
        /// Logging is configured before anything else because the next steps log through mLog.
        /// </summary>
        public UpdateServicePlugin() : base("Update Service Plugin")
        {
            InitializeLogging();

            Assembly assembly = Assembly.GetExecutingAssembly();
            mAssemblyVersion = assembly.GetName().Version.ToString();
            mLog.Debug("Initializing Update Service Plugin version " + mAssemblyVersion + " @ " + DateTime.Now.ToString(DateTimeFormatInfo.InvariantInfo));

            mIpcRemotingServer = new IpcRemotingServer();
            mBackgroundDownloader = new BackgroundDownloader();
            mBackgroundFinalizer = new BackgroundFinalizer();
            mBackgroundUpdateChecker = new BackgroundUpdateChecker();
            mBackgroundInstaller = new BackgroundInstaller();
            mSharedDownloadsServer = new SharedDownloadsServer();
        }

        /// <summary>
        /// The lock serializes restarts when several file events arrive close together. Stop must
        /// come before Initialize: it removes this handler from the current Instance, then
        /// Initialize swaps in a new instance. Start subscribes once to that new instance, so one
        /// subscription remains. Start calls Initialize as well, so the file is read twice per
        /// restart.
        /// </summary>
        private void OverrideSettings_Changed(object sender, EventArgs e)
        {
            lock (this)
            {
                Stop();
                OverrideSettings.Initialize();
                Start();
            }
        }

        /// <summary>
        /// Queues the work so the thread raising the event is not held up by the update check.
        /// </summary>
        private void ElevatedUtilities_UpdateSettingUpdated(object sender, UpdateSettingUpdatedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback_PerformBackgroundActivities), e);
        }

        private void ThreadPoolCallback_PerformBackgroundActivities(object threadContext)
        {
            try
            {
                UpdateSettingUpdatedEventArgs e = (UpdateSettingUpdatedEventArgs)threadContext;
                ApplicationSettings settings = ConfigurationManager.GetSettings(e.ApplicationId);
                // NeverOverride and Disabled skip the check; every other setting proceeds.
                if (settings.AutoUpdateSetting == AutomaticUpdateSetting.NeverOverride || settings.AutoUpdateSetting == AutomaticUpdateSetting.Disabled)
                {
                    mLog.Info("Skipping background check - auto is disabled for " + e.ApplicationId);
                    return;
                }
                mLog.Info("Running background checks due to change in update pref for " + e.ApplicationId);
                UpdateManagerModel model = new UpdateManagerModel(e.ApplicationId);
                model.CheckForUpdatesCompleted += new EventHandler<CheckForUpdatesCompletedEventArgs>(model_CheckForUpdatesCompleted);
                // The check runs asynchronously, and model_CheckForUpdatesCompleted continues the
                // sequence when it finishes.
                model.CheckForUpdatesAsync(false);
            }
            catch (Exception ex)
            {
                mLog.Error("Failed during background processing.", ex);
            }
        }

        /// <summary>
        /// The sender is the UpdateManagerModel created in
        /// ThreadPoolCallback_PerformBackgroundActivities. Any exception is logged here rather than
        /// escaping the completion callback.
        /// </summary>
        private void model_CheckForUpdatesCompleted(object sender, CheckForUpdatesCompletedEventArgs e)
        {
            try
            {
                // Call process applications now so we don't have to wait until the next timer tick to download
                mBackgroundDownloader.ProcessApplications();
                UpdateManagerModel model = (UpdateManagerModel)sender;
                mLog.Info("Finished background sequence for " + model.ApplicationId);
                
            }
            catch (Exception ex)
            {
                mLog.Error("Failed during background download processing.", ex);
            }
        }

        /// <summary>
        /// The log file name and directory are set before the logger is created. Each step has its
        /// own try block and reports failures to standard error, because no logger may exist yet.
        /// </summary>
        private void InitializeLogging()
        {
            try
            {
                Logger.DefaultLogFileName = "UpdateServicePluginLog.txt";
                Logger.DefaultLogDirectoryPath = ClientDirectoryUtilities.GetLogFileDirectory();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message + ":" + ex.StackTrace);
            }

            try
            {
                mLog = ClientLogger.GetInstance(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                mLog.Info("Created logger");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message + ":" + ex.StackTrace);
            }
        }

        /// <summary>
        /// The IPC server starts first, and the overrides are reloaded before the background
        /// workers start. Event subscriptions come last. An exception skips the remaining steps and
        /// is logged, leaving the components already started running.
        /// </summary>
        public override void Start()
        {
            try
            {
                mLog.Debug("Started Update Service Plugin version " + mAssemblyVersion + " @ " + DateTime.Now.ToString());
                mIpcRemotingServer.Start();
                // Initialize runs before the subscription to Instance.Changed, so the handler
                // lands on the instance that will raise the next change.
                OverrideSettings.Initialize();
                mBackgroundUpdateChecker.Start();
                mBackgroundDownloader.Start();
                mBackgroundFinalizer.Start();
                mBackgroundInstaller.Start();
                mSharedDownloadsServer.Start();
                ElevatedUtilities.UpdateSettingUpdated += new EventHandler<UpdateSettingUpdatedEventArgs>(ElevatedUtilities_UpdateSettingUpdated);
                OverrideSettings.Instance.Changed += new EventHandler<EventArgs>(OverrideSettings_Changed);
            }
            catch (Exception e)
            {
                mLog.Error("Failed to start Update Service Plugin version " + mAssemblyVersion, e);
            }
        }

        /// <summary>
        /// Removing with a new delegate works because delegates compare equal by target and method.
        /// OverrideSettings.Instance.Changed is unsubscribed last, from whichever instance is
        /// current at that moment.
        /// </summary>
        public override void Stop()
        {
            try
            {
                mLog.Debug("Stopped Update Service Plugin version " + mAssemblyVersion + " @ " + ClientLogger.FormatDateTime(DateTime.Now));
                ElevatedUtilities.UpdateSettingUpdated -= new EventHandler<UpdateSettingUpdatedEventArgs>(ElevatedUtilities_UpdateSettingUpdated);
                mIpcRemotingServer.Stop();
                mBackgroundUpdateChecker.Stop();
                mBackgroundDownloader.Stop();
                mBackgroundFinalizer.Stop();
                mBackgroundInstaller.Stop();
                mSharedDownloadsServer.Stop();                
                OverrideSettings.Instance.Changed -= new EventHandler<EventArgs>(OverrideSettings_Changed);
            }
            catch (Exception e)
            {
                mLog.Error("Failed to stop Update Service Plugin version " + mAssemblyVersion, e);
            }
        }
    }
}
