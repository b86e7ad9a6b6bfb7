/*
 * Installs downloaded updates unattended, but only for applications whose automatic update setting
 * allows full automatic updates and only inside each application's configured install window. When
 * the base worker runs a pass, SkipProcessing adds the schedule checks to the base installed,
 * registered and active tests. PerformBackgroundOperation then builds an update model for the
 * eligible targets, keeps the available packages that are installers with no EULA and a completed
 * download, and installs them one at a time. The shared cancel event is polled between installs so
 * Stop can halt the sequence, and diagnostic data is uploaded afterwards unless the run was
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Forms;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.Content;
using Intuit.Spc.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Spc.Esd.WinClient.Application
{
    class BackgroundInstaller : BackgroundWorker
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);
        public BackgroundInstaller()
        {
            mLog.Method(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Added to the process-wide random delay to form the first timer interval in Start. With
        /// the 1800-second default and a delay of 600, the installer first fires at 2400 s, while
        /// the checker's 300-second default fires at 900 s. A configured InstallOffset replaces the
        /// default outright.
        /// </summary>
        protected internal override uint SecondsPastTimerStart
        {
            get
            {
                uint? offset = OverrideSettings.Instance.InstallOffset;
                if (offset == null)
                {
                    return 1800;  // Could be configurable
                }
                else
                {
                    mLog.Info("Using the config offset - " + offset.Value);
                    return offset.Value;
                }
            }
        }

        /// <summary>
        /// Only AutoCheckAndAuto permits installing, so targets set to a download-only mode are
        /// still checked by the update checker but are excluded here by the base class filters.
        /// </summary>
        protected override List<AutomaticUpdateSetting> AutoUpdateSettingsOperationPermittedFor
        {
            get
            {
                var actionableKeys = new List<AutomaticUpdateSetting>();
                actionableKeys.Add(AutomaticUpdateSetting.AutoCheckAndAuto);
                return actionableKeys;
            }
        }

        /// <summary>
        /// The base checks run first, so an uninstalled, unregistered or inactive application is
        /// never tested against the schedule. A missing schedule counts as no permission to
        /// install, and the window test uses local time.
        /// </summary>
        protected override bool SkipProcessing(ApplicationDescriptor descriptor)
        {
            if (base.SkipProcessing(descriptor))
            {
                return true;
            }

            ApplicationSettings appSettings = ConfigurationManager.GetSettings(descriptor.ApplicationId);
            if (appSettings.AutoInstallSchedule == null)
            {
                mLog.Debug("Skipping install check; AutoInstallSchedule is not set");
                return true;
            }

            DateTime now = DateTime.Now;
            if (!appSettings.AutoInstallSchedule.IsTimeWithinInstallSchedule(now))
            {
                mLog.Debug("Skipping install check for now. Current time  is outside next available window of " + appSettings.AutoInstallSchedule);
                return true;
            }

            mLog.Debug("Checking for available installs since we're within next available window of " + appSettings.AutoInstallSchedule);
            return false;
        }

        protected override void PerformBackgroundOperation(string applicationId, DeliveryTarget[] targets)
        {
            UpdateManagerModel model = GetUpdateManagerModel(applicationId, targets);
            var availableUpdates = model.GetAvailableUpdates();
            if (availableUpdates.Count == 0)
            {
                mLog.Debug("There is nothing available at the moment");
                return;
            }

            // A package is collected only if it implements IInstaller, has no EULA and has
            // finished downloading. Failing any one test skips just that package.
            var installablePackages = new Collection<UpdatePackage>();
            foreach (UpdatePackage package in availableUpdates)
            {
                if (!(package is IInstaller))
                {
                    mLog.Debug(@"Skipping " + package.UniqueId + @" because it's not an IInstaller");
                    continue;
                }

                IInstaller installer = (IInstaller)package;
                if (installer.HasEndUserLicenseAgreement)
                {
                    mLog.Debug(@"Skipping " + package.UniqueId + @" because it has a EULA");
                    continue;
                }

                if (package.DownloadPhase != DeliveryPackageDownloadPhase.Completed)
                {
                    mLog.Debug(@"Skipping " + package.UniqueId + @" because it's not downloaded yet");
                    continue;
                }

                installablePackages.Add(package);
            }

            if (installablePackages.Count == 0)
            {
                mLog.Debug("There is nothing ready to install at the moment");
                return;
            }

            // Stays false unless cancellation is seen, and the finally block uses it to decide
            // whether diagnostics are uploaded. An exception thrown by Install leaves it false, so
            // diagnostics still upload before the exception reaches ProcessApplication's catch.
            bool cancelled = false;
            try
            {
                mLog.Debug("******** We can install something ********");
                for (int i = 0; i < installablePackages.Count; i++)
                {
                    IInstaller installer = (IInstaller)installablePackages[i];

                    mLog.Info("Installing " + installablePackages[i].DisplayTitle);
                    mLog.Debug(@"Summary = " + installablePackages[i].Summary);
                    mLog.Debug(@"InternalName = " + installablePackages[i].InternalName);
                    mLog.Debug(@"Domain = " + installablePackages[i].Domain);
                    mLog.Debug(@"MajorVersion = " + installablePackages[i].MajorVersion);
                    mLog.Debug(@"MinorVersion = " + installablePackages[i].MinorVersion);
                    mLog.Debug(@"PublishingPhase = " + installablePackages[i].PublishingPhase);
                    // A zero-timeout poll of the event that Stop sets. Checking before each
                    // package lets Stop end the run between installs.
                    if (mCancelCurrentAction.WaitOne(0, true))
                    {
                        mLog.Info("Canceling install");
                        cancelled = true;
                        return;
                    }

                    mLog.Debug("Invoking install");
                    // The out flag overwrites cancelled, so a cancellation reported by the
                    // installer both stops the remaining packages and suppresses the diagnostic
                    // upload.
                    installer.Install(false, null, out cancelled);
                    mLog.Debug("Install returned. UserCanceled = " + cancelled);
                    if (cancelled)
                    {
                        mLog.Info("Canceling background install processing");
                        return;
                    }
                }

                mLog.Debug("******** Finished background install ********");
            }
            finally
            {
                if (!cancelled)
                {
                    model.UploadDiagnosticData(true, true);
                }
            }
        }
    }
}
