/*
 * Starts an asynchronous server check for updates for each eligible application at most once a
 * day, unless Manual override mode forces a check. PerformBackgroundOperation first gates on the
 * time since the last server check and on a configured message server, then builds an update model
 * and issues the check without waiting for it. Each in-flight model stays in the base class's
 * lock-guarded cancel queue until its completion handler removes it, so Stop can cancel checks
 * that are still running.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Updates;
using Intuit.Spc.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Spc.Esd.WinClient.Application
{
    class BackgroundUpdateChecker : BackgroundWorker
    {
        private readonly TimeSpan CHECK_FOR_UPDATES_POLLING_FREQUENCY = new TimeSpan(1, 0, 0, 0);  // 1 day

        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);
        public BackgroundUpdateChecker()
        {
            mLog.Method(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Both workers add their offset to the same static random delay, so this 300-second
        /// default makes the checker's first run come before the installer's. A configured
        /// CheckOffset replaces it.
        /// </summary>
        protected internal override uint SecondsPastTimerStart
        {
            get
            {
                uint? offset = OverrideSettings.Instance.CheckOffset;
                if (offset == null)
                {
                    return 300; // 5 min: Could be configurable
                }
                else
                {
                    mLog.Info("Using the config offset - " + offset.Value);
                    return offset.Value;
                }
            }
        }

        /// <summary>
        /// Any of the three automatic-check settings permits a check, so download-only targets are
        /// checked even though the installer ignores them.
        /// </summary>
        protected override List<AutomaticUpdateSetting> AutoUpdateSettingsOperationPermittedFor
        {
            get
            {
                var keys = new List<AutomaticUpdateSetting>();
                keys.Add(AutomaticUpdateSetting.AutoCheckAndAuto);
                keys.Add(AutomaticUpdateSetting.AutoCheckAndDownloadOnly);
                keys.Add(AutomaticUpdateSetting.AutoCheckAndDownloadUninstallInstall);
                return keys;
            }
        }

        /// <summary>
        /// Returns false when the last server check is under one day old, except in Manual override
        /// mode; no recorded check counts as a first check. For example, a check 5 hours ago is
        /// skipped, while one 30 hours ago proceeds. A null message server also returns false.
        /// </summary>
        private bool IsNowAGoodTimeToCheck(string applicationId)
        {
            // Determine last check time
            ApplicationSettings settings = ConfigurationManager.GetSettings(applicationId);
            TimeSpan? timeSinceLastCheck = settings.TimeSinceLastServerCheck;
            if (timeSinceLastCheck != null && timeSinceLastCheck < CHECK_FOR_UPDATES_POLLING_FREQUENCY)
            {
                if (OverrideSettings.Instance.Mode == OverrideMode.Manual)
                {
                    mLog.Debug("Overriding Skipping check, even though we already checked at " + ClientLogger.FormatDateTime(settings.LastServerCheck.Value));
                }
                else
                {
                    mLog.Debug("Skipping check; already checked at " + ClientLogger.FormatDateTime(settings.LastServerCheck.Value));
                    return false;
                }
            }
            else if (timeSinceLastCheck == null)
            {
                mLog.Debug("Performing first check");
            }
            else
            {
                mLog.Debug("Last checked at " + ClientLogger.FormatDateTime(settings.LastServerCheck.Value));
            }

            MessageManager messageManager = new MessageManager();
            string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(applicationId);
            string messageServer = settings.MessageServer;
            if (messageServer == null)
            {
                mLog.Error("Message server was not specified");
                return false;
            }

            return true;
        }

        protected override void PerformBackgroundOperation(string applicationId, DeliveryTarget[] targets)
        {
            if (!IsNowAGoodTimeToCheck(applicationId))
            {
                return;
            }

            UpdateManagerModel model = GetUpdateManagerModel(applicationId, targets);

            // Subscribed before the check is issued. Removing the model keeps Stop from cancelling
            // a finished check, and the ContainsKey test covers a model that Stop has already
            // cleared.
            model.CheckForUpdatesCompleted += delegate
            {
                mLog.Debug("Completed check for updates for " + model.ApplicationId);

                // This could get called before we get a chance to add it to the queue apparently, 
                // which is an error because it would imply that we either stopped & started
                // or we got an interleaved timer tick.  So take the lock when adding & pulling from the queue.
                lock (mCancelQueue)
                {
                    if (mCancelQueue.ContainsKey(model))
                    {
                        mCancelQueue.Remove(model);
                    }
                }
            };

            // Stop sets the event before taking this same lock, so either this block sees the
            // event and issues nothing, or Stop waits until the model is queued and then cancels
            // it. The lock also makes a completion handler on another thread wait until the Add
            // has run.
            lock (mCancelQueue)
            {
                if (mCancelCurrentAction.WaitOne(0, true))
                {
                    mLog.Debug("Canceling check");
                }
                else
                {
                    mLog.Debug("Issuing check for updates");
                    model.CheckForUpdatesAsync(false);
                    mLog.Debug("Check for updates returned");
                    mCancelQueue.Add(model, model);
                }
            }
        }
    }
}
