/*
 * Runs a periodic pass over every application found under the client data directory and hands each
 * eligible one to an operation defined by a subclass. A one-shot timer fires after a per-process
 * random or configured delay plus the subclass's offset, then HandleTimerElapse rearms it for one
 * hour; the OverrideManager can also trigger a pass directly. Each pass skips directories whose
 * recorded client version differs from this assembly's, filters applications through
 * SkipProcessing and targets through the permitted automatic update settings, then calls
 * PerformBackgroundOperation. Stop sets a shared reset event that the processing loops poll, and
 * it cancels any update models that subclasses have queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Intuit.Spc.Esd.Client.BusinessLogic;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.Common.Utilities;
using Intuit.Spc.Esd.Client.DataAccess;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Spc.Esd.WinClient.Api.Updates.Advanced;
using Timer = System.Timers.Timer;

namespace Intuit.Spc.Esd.WinClient.Application
{
    abstract class BackgroundWorker : IDisposable
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Non-repeating, because AutoReset is set to false in the constructor, so the next pass is
        /// scheduled only by HandleTimerElapse.
        /// </summary>
        private readonly Timer mBackgroundTimer = new Timer();
        /// <summary>
        /// Static, so every worker in the process shares one value; the installer and the checker
        /// differ only by their offsets.
        /// </summary>
        internal static uint sTimerDelay;

        /// <summary>
        /// Set by Stop and cleared by Start. While it is set, HandleTimerElapse does not rearm the
        /// timer.
        /// </summary>
        protected ManualResetEvent mCancelCurrentAction = new ManualResetEvent(false);
        /// <summary>
        /// Used as a set of in-flight models keyed by themselves. Any access must lock on it,
        /// because Stop enumerates and clears it while completion handlers on other threads remove
        /// entries.
        /// </summary>
        protected Dictionary<UpdateManagerModel, UpdateManagerModel> mCancelQueue = new Dictionary<UpdateManagerModel, UpdateManagerModel>();

        static string mCurrentVersion = null;

        /// <summary>
        /// A missing or empty TimerDelayInSeconds gives a random delay of 0 to 3599 seconds,
        /// because Next's upper bound is exclusive. Otherwise the value must parse as a uint, or
        /// type initialization fails.
        /// </summary>
        static BackgroundWorker()
        {
            string timerDelay = System.Configuration.ConfigurationManager.AppSettings.Get("Intuit.Esd.TimerDelayInSeconds");
            if (timerDelay == null || timerDelay.Length == 0)
            {
                // Initiate the timer on different Session
                Random rnd = new Random();
                sTimerDelay = (uint)rnd.Next(0, 3600);
            }
            else
            {
                sTimerDelay = uint.Parse(timerDelay);
            }
        }

        /// <summary>
        /// Computed on first read from this assembly's version and cached.
        /// ProcessApplicationDirectory compares it as a string with each application's recorded
        /// client version.
        /// </summary>
        private static string CurrentVersion
        {
            get
            {
                if (mCurrentVersion == null)
                {
                    mCurrentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }

                return mCurrentVersion;
            }
        }

        public BackgroundWorker()
        {
            mLog.Method(MethodBase.GetCurrentMethod());
            OverrideManager = new OverrideManager(GetType().Name);
            OverrideManager.StartProcessing += mOverrideManager_StartProcessing;
            mBackgroundTimer.AutoReset = false;
            mBackgroundTimer.Elapsed += mBackgroundTimer_Elapsed;
        }

        void mBackgroundTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            HandleTimerElapse();
        }

        /// <summary>
        /// Runs a pass on demand with the timer off; HandleTimerElapse's finally then rearms the
        /// timer for one hour unless Stop has been called.
        /// </summary>
        void mOverrideManager_StartProcessing(object sender, EventArgs e)
        {
            mBackgroundTimer.Enabled = false; // Not quite sure this is necessary
            HandleTimerElapse();
        }

        /// <summary>
        /// On success the inner try reports FinishProcessing(null); on failure it reports the
        /// exception. Per-application failures are already caught in ProcessApplication, so what
        /// reaches here comes from directory listing, settings lookup or loading registered
        /// applications. The outer finally rearms the timer for one hour unless Stop has been
        /// called, including after an override-triggered pass in Manual mode.
        /// </summary>
        void HandleTimerElapse()
        {
            try
            {
                try
                {
                    // Process all local apps
                    ProcessApplications();
                    OverrideManager.FinishProcessing(null);
                }
                catch (Exception e)
                {
                    mLog.Error("Background processing failed", e);
                    OverrideManager.FinishProcessing(e);
                }
            }
            finally
            {
                if (!mCancelCurrentAction.WaitOne(0, true))
                {
                    mBackgroundTimer.Enabled = true;
                    mBackgroundTimer.Interval = 3600000; // 1 hour later
                    mLog.Trace("Setting interval of " + GetType().ToString() + " to 1 hour");
                }
            }
        }

        /// <summary>
        /// Each immediate subdirectory of the data file directory is treated as one application's
        /// persistent store.
        /// </summary>
        internal void ProcessApplications()
        {
            mLog.Debug(GetType().ToString() + " running @" + ClientLogger.FormatDateTime(DateTime.Now));
            DirectoryInfo root = new DirectoryInfo(ClientDirectoryUtilities.GetDataFileDirectory());
            DirectoryInfo[] appDirs = root.GetDirectories();
            foreach (DirectoryInfo dir in appDirs)
            {
                mLog.Debug("Processing " + dir.FullName);
                ProcessApplicationDirectory(dir.FullName);
            }
        }

        /// <summary>
        /// Any string mismatch between the two versions skips the whole directory. Otherwise
        /// registered applications are processed in order, and the loop stops early once Stop
        /// signals.
        /// </summary>
        private void ProcessApplicationDirectory(string persistentStoreDirectory)
        {
            string applicationId = ClientDirectoryUtilities.GetApplicationIdFromApplicationDirectory(persistentStoreDirectory);
            ApplicationSettings settings = ConfigurationManager.GetSettings(applicationId);
            if (CurrentVersion != settings.ClientVersion)
            {
                mLog.Debug("Skipping check - versions don't match. MyVersion = " + CurrentVersion + ". ClientVersion = " + settings.ClientVersion);
            }
            else
            {
                DeliveryTargetDataAccessor dataAccessor = new DeliveryTargetDataAccessor(persistentStoreDirectory);
                ApplicationDescriptor[] applications = dataAccessor.GetRegisteredApplications();
                foreach (ApplicationDescriptor application in applications)
                {
                    if (mCancelCurrentAction.WaitOne(0, true))
                    {
                        mLog.Debug("Canceled processing for " + application.Name);
                        break;
                    }

                    ProcessApplication(application);
                }
            }
        }

        /// <summary>
        /// Catching here means one failing application, including an exception from a subclass's
        /// PerformBackgroundOperation, does not end the pass over the rest.
        /// </summary>
        private void ProcessApplication(ApplicationDescriptor descriptor)
        {
            string formattedName = String.Format("{0} ({1})", descriptor.Name, descriptor.DisplayName);
            try
            {
                mLog.Debug(GetType().FullName + " - Looking to see if we can process " + formattedName);
                if (SkipProcessing(descriptor))
                {
                    mLog.Debug("Skipping processing for " + formattedName);
                    return;
                }

                DeliveryTarget[] possibleTargets = GetDeliveryTargetsWeCanProcess(descriptor);
                if (possibleTargets.Length == 0)
                {
                    mLog.Debug("There are no eligible delivery targets to process");
                    return;
                }

                PerformBackgroundOperation(descriptor.ApplicationId, possibleTargets);
                mLog.Debug("Finished processing of " + formattedName);
            }
            catch (Exception e)
            {
                mLog.Error("Background processing failed for " + formattedName, e);
            }
        }

        protected abstract void PerformBackgroundOperation(string applicationId, DeliveryTarget[] targets);
        protected abstract List<AutomaticUpdateSetting> AutoUpdateSettingsOperationPermittedFor { get; }

        /// <summary>
        /// Resets the cancel event so that a previous Stop does not block the new run. The first
        /// interval is (sTimerDelay + SecondsPastTimerStart) * 1000 ms; with a delay of 1200, the
        /// installer first runs after 3,000,000 ms, which is 50 minutes. In Manual mode the timer
        /// stays off and only the override manager starts passes.
        /// </summary>
        public void Start()
        {
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod());
                mCancelCurrentAction.Reset();
                mBackgroundTimer.Interval = (sTimerDelay + SecondsPastTimerStart) * 1000;
                mLog.Debug("Starting with override mode = " + OverrideSettings.Instance.Mode);
                mBackgroundTimer.Enabled = OverrideSettings.Instance.Mode != OverrideMode.Manual;
                TimeSpan timeToProcess = new TimeSpan(0, 0, (int)mBackgroundTimer.Interval / 1000);
                mLog.Debug("Setting interval of " + GetType().ToString() + " to " + timeToProcess);
                OverrideManager.Start();
            }
            catch (Exception e)
            {
                mLog.Error(e);
            }
        }

        /// <summary>
        /// The timer is disabled and the event set before the queue is drained, so a subclass
        /// holding the queue lock either sees the event or has its model cancelled here.
        /// </summary>
        public void Stop()
        {
            mLog.Method(MethodBase.GetCurrentMethod());
            mBackgroundTimer.Enabled = false;
            mCancelCurrentAction.Set();
            lock (mCancelQueue)
            {
                foreach (UpdateManagerModel model in mCancelQueue.Values)
                {
                    mLog.Debug("Canceling model associated with " + model.ApplicationId);
                    model.CancelAsync();
                }

                mCancelQueue.Clear();
            }

            OverrideManager.Stop();
        }

        /// <summary>
        /// The application and each component are judged separately. An application whose setting
        /// is not permitted drops only itself, and a component with its own permitted setting can
        /// still be included. An empty result makes ProcessApplication skip the operation.
        /// </summary>
        private DeliveryTarget[] GetDeliveryTargetsWeCanProcess(ApplicationDescriptor application)
        {
            List<DeliveryTarget> targets = new List<DeliveryTarget>();
            if (!ExcludeApplicationProcessing(application))
            {
                targets.Add(application);
            }

            foreach (ComponentDescriptor component in application.Components)
            {
                if (!ExcludeComponentProcessing(application.ApplicationId, component))
                {
                    targets.Add(component);
                }
            }

            return targets.ToArray();
        }

        protected virtual bool SkipProcessing(ApplicationDescriptor descriptor)
        {
            if (!descriptor.IsInstalled())
            {
                mLog.Debug("Skipping; App not installed.");
                return true;
            }

            if (!descriptor.IsRegistered())
            {
                mLog.Debug("Skipping; App not registered.");
                return true;
            }

            if (!descriptor.IsActive())
            {
                mLog.Debug("Skipping; App not active.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Kept only if its AutoUpdateSetting equals an entry in the subclass list. For example,
        /// AutoCheckAndDownloadOnly is kept by the update checker but excluded by the installer.
        /// </summary>
        protected virtual bool ExcludeApplicationProcessing(ApplicationDescriptor application)
        {
            ApplicationSettings settings = ConfigurationManager.GetSettings(application.ApplicationId);
            AutomaticUpdateSetting appSetting = settings.AutoUpdateSetting;
            mLog.Debug("Application AutomaticUpdateSetting = " + appSetting);
            bool allKeysExcluded = true;
            foreach (AutomaticUpdateSetting check in AutoUpdateSettingsOperationPermittedFor)
            {
                if (check == appSetting)
                {
                    allKeysExcluded = false;
                    break;
                }
            }

            if (allKeysExcluded)
            {
                mLog.Debug("Not allowed according to AutomaticUpdateSetting value .. skipping ");
                return true;
            }

            return false;
        }

        /// <summary>
        /// A disabled component is always excluded. Otherwise the component's own setting is used,
        /// falling back to the application's setting when it is null.
        /// </summary>
        protected virtual bool ExcludeComponentProcessing(string applicationId, ComponentDescriptor component)
        {
            mLog.Debug("Evaluating whether " + component.GetComponentId() + " should be processed by " + GetType().ToString());
            if (!component.GetEnabled())
            {
                mLog.Debug("Component not enabled.. skipping ");
                return true;
            }

            ComponentSettings componentSettings = ConfigurationManager.GetSettings(applicationId, component.GetComponentId());
            AutomaticUpdateSetting appliedSetting;
            if (componentSettings.AutoUpdateSetting != null)
            {
                appliedSetting = (AutomaticUpdateSetting)componentSettings.AutoUpdateSetting;
                mLog.Debug("Component AutomaticUpdateSetting = " + appliedSetting);
            }
            else
            {
                ApplicationSettings appSettings = ConfigurationManager.GetSettings(applicationId);
                appliedSetting = appSettings.AutoUpdateSetting;
                mLog.Debug("Component AutomaticUpdateSetting was null; using App setting of " + appliedSetting);
            }

            bool allKeysExcluded = true;
            foreach (AutomaticUpdateSetting check in AutoUpdateSettingsOperationPermittedFor)
            {
                if (check == appliedSetting)
                {
                    allKeysExcluded = false;
                    break;
                }
            }

            if (allKeysExcluded)
            {
                mLog.Debug("Not allowed according to AutomaticUpdateSetting value .. skipping ");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Delegates to Stop, so disposing turns the timer off and cancels any queued models.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Splits the targets into a flag for the application itself and a list of component ids.
        /// Any target that is not an ApplicationDescriptor is cast to ComponentDescriptor.
        /// </summary>
        protected static UpdateManagerModel GetUpdateManagerModel(string applicationId, DeliveryTarget[] targets)
        {
            bool includeApp = false;
            var componentIds = new System.Collections.Specialized.StringCollection();
            foreach (DeliveryTarget target in targets)
            {
                if (target is ApplicationDescriptor)
                {
                    includeApp = true;
                }
                else
                {
                    componentIds.Add(((ComponentDescriptor)target).GetComponentId());
                }
            }

            return new UpdateManagerModel(applicationId, componentIds, includeApp);
        }

        /// <summary>
        /// Counted only for the first run after Start; later runs are one hour apart.
        /// </summary>
        protected internal abstract uint SecondsPastTimerStart { get; }

        internal OverrideManager OverrideManager { get; set; }
    }
}
