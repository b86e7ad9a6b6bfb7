/*
 * Exercises the update service's four background workers against the store of "App" under the
 * temporary test root. The update checker stores packages published in the message server folder.
 * The downloader and finalizer move packages through their download phases and record download
 * activity. The installer installs downloaded packages inside its schedule window. Each
 * constructor calls TestRoot.Reset, so folders, logs and an override mode left by an earlier test
 * don't leak into the next one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Spc.Esd.WinClient.Api.Updates;
using Intuit.Spc.Esd.WinClient.Api.Updates.Advanced;
using Xunit;

namespace Intuit.Spc.Esd.WinClient.Application.Tests
{
    public class BackgroundWorkerTests
    {
        /// <summary>
        /// The per-application store of "App": packages, download jobs and DownloadActivity.xml are
        /// read from here.
        /// </summary>
        private readonly string mStore = Path.Combine(TestRoot.Root, "Data", "App");

        public BackgroundWorkerTests()
        {
            TestRoot.Reset();
        }

        /// <summary>
        /// A fresh accessor over the same store folder on each use.
        /// </summary>
        private DeliveryPackageDataAccessor Packages
        {
            get { return new DeliveryPackageDataAccessor(mStore); }
        }

        /// <summary>
        /// The stored package with that id, or null when there is none, since List.Find returns the
        /// default when nothing matches.
        /// </summary>
        private DeliveryPackage Stored(string uniqueId)
        {
            return Packages.GetPackages().Find(p => p.UniqueId == uniqueId);
        }

        /// <summary>
        /// The activity log that the finalizer and LogDownloadActivity write. XmlStore.Load gives a
        /// new, empty list while the file does not exist, so Count is 0 before any activity is
        /// recorded.
        /// </summary>
        private List<DownloadActivity> Activity()
        {
            return XmlStore.Load<List<DownloadActivity>>(Path.Combine(mStore, "DownloadActivity.xml"));
        }

        /// <summary>
        /// Publishes one package for the application and one for each of its components. Only the
        /// application and the enabled component "On" are targets, so "ForOff" is never stored. The
        /// check runs in the background, which is why the test waits on LastServerCheck. A second
        /// call in the default mode logs a skip because a check was already done. Manual mode
        /// forces another check: LastServerCheck moves forward, yet the count stays at 2, so
        /// packages already stored are not added again.
        /// </summary>
        [Fact]
        public void CheckStoresNewPackagesOfTheEnabledTargetsAtMostOnceADay()
        {
            TestRoot.Register("App", AutomaticUpdateSetting.AutoCheckAndAuto, TestRoot.Component("On", true), TestRoot.Component("Off", false));
            TestRoot.Publish(TestRoot.Package("ForApp", "App"), TestRoot.Package("ForOn", "On"), TestRoot.Package("ForOff", "Off"));
            BackgroundUpdateChecker checker = new BackgroundUpdateChecker();
            checker.ProcessApplications();

            Assert.True(TestRoot.WaitUntil(() => ConfigurationManager.GetSettings("App").LastServerCheck != null));
            Assert.Equal(new string[] { "ForApp", "ForOn" }, Packages.GetPackages().ConvertAll(p => p.UniqueId));
            Assert.Equal(DeliveryPackageDownloadPhase.ReadyToDownload, Stored("ForOn").DownloadPhase);

            checker.ProcessApplications();
            Assert.Contains("Skipping check; already checked at", TestRoot.Log());

            // Manual mode checks again, and stores nothing twice
            DateTime? firstCheck = ConfigurationManager.GetSettings("App").LastServerCheck;
            // Each test's Reset puts the override back to None, so this only lasts for the rest of
            // this test.
            OverrideSettings.Instance.Mode = OverrideMode.Manual;
            checker.ProcessApplications();
            Assert.True(TestRoot.WaitUntil(() => ConfigurationManager.GetSettings("App").LastServerCheck > firstCheck));
            Assert.Equal(2, Packages.GetPackages().Count);
        }

        /// <summary>
        /// The good package ends as DownloadComplete, with its full content size transferred and no
        /// message. The failed one goes back to ReadyToDownload. Its activity entry names the
        /// remote URL and says the download failed.
        /// </summary>
        [Fact]
        public void DownloadsAreFinalizedAsDownloadedOrReadyAgainWithTheirActivity()
        {
            TestRoot.Register("App", AutomaticUpdateSetting.DownloadOnly);
            DeliveryPackage good = TestRoot.Package("Good", "App");
            DeliveryPackage missing = TestRoot.Package("Missing", "App");
            // Appending to the file URL leaves a URL that names no file in the message server
            // folder, so this download fails.
            missing.FileContent[0].Url += ".gone";
            Packages.AddPackages(new List<DeliveryPackage> { good, missing });

            new BackgroundDownloader().ProcessApplications();
            BackgroundFinalizer finalizer = new BackgroundFinalizer();
            // The finalizer is polled because the downloads finish in the background. Each pass
            // finalizes whichever jobs are done by then, until both have an activity entry.
            Assert.True(TestRoot.WaitUntil(() =>
            {
                finalizer.ProcessApplications();
                return Activity().Count == 2;
            }));

            Assert.Equal(DeliveryPackageDownloadPhase.DownloadComplete, Stored("Good").DownloadPhase);
            Assert.Equal(DeliveryPackageDownloadPhase.ReadyToDownload, Stored("Missing").DownloadPhase);
            DownloadActivity success = Activity().Find(a => a.PackageId == "Good");
            Assert.Equal(good.ContentSizeInBytes, success.BytesTransferred);
            Assert.Null(success.Message);
            DownloadActivity failure = Activity().Find(a => a.PackageId == "Missing");
            Assert.Equal(missing.FileContent[0].Url, failure.RemoteName);
            Assert.Contains("Failed to download", failure.Message);
        }

        /// <summary>
        /// Records a download job that nothing ever ran, like a job lost across a restart. The
        /// finalizer can learn neither its state nor find its files. So it logs that, stamps the
        /// job with a finish time and returns the package to ReadyToDownload.
        /// </summary>
        [Fact]
        public void AJobUnknownAfterARestartIsClosed()
        {
            TestRoot.Register("App", AutomaticUpdateSetting.DownloadOnly);
            DeliveryPackage package = TestRoot.Package("P", "App");
            Packages.AddPackages(new List<DeliveryPackage> { package });
            Packages.StartDownloadJob(package, "lost");

            new BackgroundFinalizer().ProcessApplications();

            Assert.Contains("Can't determine status of Job lost, and the files aren't there either", TestRoot.Log());
            Assert.NotNull(Packages.GetDownloadJobById("lost", "App").FinishDateTime);
            Assert.Equal(DeliveryPackageDownloadPhase.ReadyToDownload, Stored("P").DownloadPhase);
        }

        /// <summary>
        /// Ready is downloaded, Eula is downloaded but carries a license agreement, and
        /// NotDownloaded has no finished job. With a window from one hour ago to one hour ahead,
        /// only Ready is installed and the other two are logged as skipped. Because App is the
        /// metrics sender, the installer then uploads the store's activity log. It lands in the
        /// message server folder as the machine name plus _App_DownloadActivity.xml, with the same
        /// text.
        /// </summary>
        [Fact]
        public void InstallerInstallsDownloadedPackagesWithoutEulaInsideTheWindowThenSendsDiagnostics()
        {
            ApplicationSettings settings = TestRoot.Register("App", AutomaticUpdateSetting.AutoCheckAndAuto);
            settings.IsMetricsSender = true;
            settings.AutoInstallSchedule = Window(-1, 1);
            settings.Save();
            DeliveryPackage eula = TestRoot.Package("Eula", "App");
            eula.HasEndUserLicenseAgreement = true;
            Packages.AddPackages(new List<DeliveryPackage> { TestRoot.Package("Ready", "App"), eula, TestRoot.Package("NotDownloaded", "App") });
            // Builds by hand what a finished download leaves behind: a started job, the package
            // file in the package's files folder, the job's finish time and an activity entry.
            foreach (string uniqueId in new string[] { "Ready", "Eula" })
            {
                DeliveryPackage package = Stored(uniqueId);
                Packages.StartDownloadJob(package, uniqueId);
                Directory.CreateDirectory(Path.Combine(mStore, package.GetFilesSubDirectory()));
                File.Copy(Path.Combine(TestRoot.MessageServer, uniqueId + ".msi"), Path.Combine(mStore, package.GetFilesSubDirectory(), uniqueId + ".msi"));
                Packages.FinishDownloadJob(uniqueId, DateTime.Now);
                Packages.LogDownloadActivity(package, DateTime.Now, DateTime.Now, 0, null, null, null, package.ContentSizeInBytes, null, null, false, true);
            }

            BackgroundInstaller installer = new BackgroundInstaller();
            installer.ProcessApplications();

            Assert.True(Stored("Ready").Installed);
            Assert.False(Stored("Eula").Installed);
            string log = TestRoot.Log();
            Assert.Contains("Installing Ready", log);
            Assert.Contains("Skipping Eula because it has a EULA", log);
            Assert.Contains("Skipping NotDownloaded because it's not downloaded yet", log);
            string sent = Path.Combine(TestRoot.MessageServer, Environment.MachineName + "_App_DownloadActivity.xml");
            Assert.Equal(File.ReadAllText(Path.Combine(mStore, "DownloadActivity.xml")), File.ReadAllText(sent));

            // An application without a store has no diagnostics to send
            new UpdateManagerModel("Gone").UploadDiagnosticData(true, true);

            // Ready is installed now and the other two still don't qualify, so a second run has
            // nothing to install.
            installer.ProcessApplications();
            Assert.Contains("There is nothing ready to install at the moment", TestRoot.Log());

            // A window opening one hour from now puts the current time outside it, so the
            // installer skips its check and names the window in the log.
            settings.AutoInstallSchedule = Window(1, 2);
            settings.Save();
            installer.ProcessApplications();
            Assert.Contains("Skipping install check for now. Current time  is outside next available window of " + settings.AutoInstallSchedule, TestRoot.Log());
        }

        /// <summary>
        /// An end earlier than the start makes the window wrap past midnight. With 22:00 to 02:00,
        /// both 23:00 and 01:00 fall inside and noon falls outside.
        /// </summary>
        [Fact]
        public void InstallScheduleWindowMayPassMidnight()
        {
            AutoInstallSchedule schedule = new AutoInstallSchedule();
            schedule.Start = "22:00";
            schedule.End = "02:00";
            Assert.True(schedule.IsTimeWithinInstallSchedule(new DateTime(2026, 1, 1, 23, 0, 0)));
            Assert.True(schedule.IsTimeWithinInstallSchedule(new DateTime(2026, 1, 1, 1, 0, 0)));
            Assert.False(schedule.IsTimeWithinInstallSchedule(new DateTime(2026, 1, 1, 12, 0, 0)));
        }

        // From and to some hours from now
        private static AutoInstallSchedule Window(int fromHours, int toHours)
        {
            // Near midnight this also wraps: at 23:30, Window(-1, 1) gives 22:30 to 00:30, which
            // relies on the midnight rule tested above.
            AutoInstallSchedule schedule = new AutoInstallSchedule();
            schedule.Start = DateTime.Now.AddHours(fromHours).ToString("HH:mm", CultureInfo.InvariantCulture);
            schedule.End = DateTime.Now.AddHours(toHours).ToString("HH:mm", CultureInfo.InvariantCulture);
            return schedule;
        }
    }
}
