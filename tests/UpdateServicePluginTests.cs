/*
 * Runs the update service plug-in through Start and Stop, the way its host does. Tests cover the
 * log lines for the four workers and manual mode, where a start file in the log folder runs one
 * worker and a finished file reports how it ended. A further test changes a setting through the
 * IPC remoting service, which triggers a check and then a download.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using Intuit.Spc.Esd.Client.DataAccess.Portable;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Internal.Ipc;
using Intuit.Spc.Esd.WinClient.Ipc.Remoting;
using Xunit;

namespace Intuit.Spc.Esd.WinClient.Application.Tests
{
    public class UpdateServicePluginTests
    {
        /// <summary>
        /// Registering a channel of the same name twice throws, so the IPC and TCP client channels
        /// that Activator.GetObject needs are registered once per process.
        /// </summary>
        static UpdateServicePluginTests()
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
        }

        public UpdateServicePluginTests()
        {
            TestRoot.Reset();
        }

        /// <summary>
        /// One Start/Stop cycle must log the start, an interval for each of the four workers and
        /// the stop, with no error.
        /// </summary>
        [Fact]
        public void HostStartsAndStopsThePluginWithItsFourWorkers()
        {
            UpdateServicePlugin plugin = new UpdateServicePlugin();
            plugin.Start();
            plugin.Stop();

            string log = TestRoot.Log();
            Assert.Contains("Started Update Service Plugin", log);
            foreach (string worker in new string[] { "BackgroundUpdateChecker", "BackgroundDownloader", "BackgroundFinalizer", "BackgroundInstaller" })
            {
                Assert.Contains("Setting interval of Intuit.Spc.Esd.WinClient.Application." + worker, log);
            }

            Assert.Contains("Stopped Update Service Plugin", log);
            Assert.DoesNotContain("ERROR", log);

            // An override file that cannot be read yet leaves the workers on their timers
            string overrides = Path.Combine(TestRoot.Logs, "OverrideSettings.xml");
            File.WriteAllText(overrides, "<OverrideSettings><Mode>Man");
            // Start is called again on the same plug-in after Stop, so a second cycle must work on
            // one object.
            plugin.Start();
            plugin.Stop();
            File.Delete(overrides);
            Assert.DoesNotContain("Failed to start", TestRoot.Log());
        }

        /// <summary>
        /// Old has a client version other than the plug-in's, and Off has updates disabled. So a
        /// manual finalizer run skips both and still reports SUCCESS. After Off's settings file is
        /// corrupted, the next run writes text starting with FAIL and a CRLF.
        /// </summary>
        [Fact]
        public void ManualModeRunsAWorkerOnItsStartFileAndTellsHowItEnded()
        {
            ApplicationSettings old = TestRoot.Register("Old", AutomaticUpdateSetting.AutoCheckAndAuto);
            old.ClientVersion = "0.9";
            old.Save();
            TestRoot.Register("Off", AutomaticUpdateSetting.Disabled);
            string overrides = Path.Combine(TestRoot.Logs, "OverrideSettings.xml");
            File.WriteAllText(overrides, "<OverrideSettings><Mode>Manual</Mode></OverrideSettings>");
            string start = Path.Combine(TestRoot.Logs, "BackgroundFinalizer_Start.tmp");
            string finished = Path.Combine(TestRoot.Logs, "BackgroundFinalizer_Finished.tmp");

            UpdateServicePlugin plugin = new UpdateServicePlugin();
            plugin.Start();
            try
            {
                // Creating the start file is what triggers the run; its content is empty.
                File.WriteAllText(start, string.Empty);
                Assert.True(TestRoot.WaitUntil(() => File.Exists(finished) && File.ReadAllText(finished) == "SUCCESS"));
                Assert.Contains("Skipping check - versions don't match. MyVersion = 1.0.0.0. ClientVersion = 0.9", TestRoot.Log());
                Assert.Contains("Not allowed according to AutomaticUpdateSetting value", TestRoot.Log());

                // A store that cannot be read fails the run
                File.WriteAllText(Path.Combine(TestRoot.Root, "Data", "Off", "Settings.xml"), "<broken");
                // The old result is removed first, so the wait can't succeed on the previous
                // SUCCESS.
                File.Delete(finished);
                File.WriteAllText(start, string.Empty);
                Assert.True(TestRoot.WaitUntil(() => File.Exists(finished) && File.ReadAllText(finished).StartsWith("FAIL\r\n")));
            }
            finally
            {
                plugin.Stop();
                File.Delete(overrides);
            }
        }

        /// <summary>
        /// Changing App to AutoCheckAndAuto through the IPC service makes the plug-in run the
        /// background sequence for App straight away. The check finds the published P1 and a
        /// download job is started. The same object isn't served on the shared-downloads TCP port,
        /// so a call through that URL throws RemotingException.
        /// </summary>
        [Fact]
        public void SettingChangedThroughIpcChecksForUpdatesThenDownloads()
        {
            ApplicationSettings settings = TestRoot.Register("App", AutomaticUpdateSetting.Disabled);
            settings.SharedDownloadsServer = true;
            settings.Save();
            TestRoot.Publish(TestRoot.Package("P1", "App"));
            UpdateServicePlugin plugin = new UpdateServicePlugin();
            plugin.Start();
            try
            {
                // A proxy over the IPC port that the plug-in's remoting server listens on, found
                // only after plugin.Start.
                ElevatedUtilities elevatedUtilities = (ElevatedUtilities)Activator.GetObject(typeof(ElevatedUtilities), "ipc://" + IpcRemotingServer.PortName + "/ElevatedUtilities");
                elevatedUtilities.SetAutoUpdateSetting("App", AutomaticUpdateSetting.AutoCheckAndAuto);

                Assert.True(TestRoot.WaitUntil(() => TestRoot.Log().Contains("Finished background sequence for App")));
                Assert.Contains("Running background checks due to change in update pref for App", TestRoot.Log());
                Assert.Contains("Obtained Jobid", TestRoot.Log());
                Assert.Equal(AutomaticUpdateSetting.AutoCheckAndAuto, ConfigurationManager.GetSettings("App").AutoUpdateSetting);

                // The shared downloads TCP channel does not serve the client programs' IPC services
                ElevatedUtilities overTcp = (ElevatedUtilities)Activator.GetObject(typeof(ElevatedUtilities), "tcp://127.0.0.1:" + new SettingsDataAccessor().GetSharedDownloadsTcpPort() + "/ElevatedUtilities");
                Assert.Throws<RemotingException>(() => overTcp.SetAutoUpdateSetting("App", AutomaticUpdateSetting.Disabled));
            }
            finally
            {
                plugin.Stop();
            }
        }
    }
}
