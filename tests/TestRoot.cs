/*
 * Shared fixture for the tests. Each test process gets its own temporary root, which the static
 * constructor publishes in an environment variable. Helpers register applications with components,
 * write package files and a messages.xml into the message server folder, read the client log and
 * poll for background work. Parallel test runs are switched off at the assembly level because
 * every test shares these folders, the log, the static handlers Reset clears and the override
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.Client.Common.Utilities;
using Intuit.Spc.Esd.Core.Portable.Logging;
using Intuit.Spc.Esd.WinClient.Api;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.Content;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intuit.Spc.Esd.WinClient.Application.Tests
{
    /// <summary>
    /// The client's root folder for the tests (a temporary folder) and a message server folder in it
    /// </summary>
    internal static class TestRoot
    {
        /// <summary>
        /// A new GUID per process keeps separate runs from seeing each other's files.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "esd-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string MessageServer = Path.Combine(Root, "MessageServer");

        /// <summary>
        /// Runs once, before the first use of TestRoot. Every test constructor calls Reset before
        /// touching the client, so the variable is already set when client code runs.
        /// </summary>
        static TestRoot()
        {
            Environment.SetEnvironmentVariable("ESD_TEST_ROOT", Root);
        }

        internal static string Logs
        {
            get { return ClientDirectoryUtilities.GetLogFileDirectory(); }
        }

        // Empties the folders, and forgets the handlers of the servers of earlier tests
        internal static void Reset()
        {
            // Removed whole, since earlier tests leave stores, cached files and message server
            // files behind.
            foreach (string directory in new string[] { ClientDirectoryUtilities.GetDataFileDirectory(), ClientDirectoryUtilities.GetGlobalFileCacheDirectory(), MessageServer })
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }

            // Only the log files are deleted; the log folder itself stays, and the override file
            // kept there goes with them.
            foreach (string file in Directory.GetFiles(Logs))
            {
                File.Delete(file);
            }

            // Package and Publish write here, so the folder must exist after the deletions above.
            Directory.CreateDirectory(MessageServer);
            foreach (string name in new string[] { "JobUpdated", "SharedDownloadsSettingUpdated" })
            {
                // Non-public static fields of CachedFileClientService, so they are reached by
                // reflection and set to null.
                typeof(CachedFileClientService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }

            // A test may switch to Manual; every test starts with no override.
            OverrideSettings.Instance.Mode = OverrideMode.None;
        }

        // Registers an application of this client version with the message server; the settings can be changed and saved
        internal static ApplicationSettings Register(string applicationId, AutomaticUpdateSetting autoUpdateSetting, params ComponentDescriptor[] components)
        {
            ApplicationDescriptor application = new ApplicationDescriptor();
            application.ApplicationId = applicationId;
            application.Name = applicationId;
            application.DisplayName = applicationId;
            application.SharedDownloadsFeatureEnabled = true;
            application.Components.AddRange(components);
            // The store is a folder named after the application id inside the data folder. The
            // Application.xml saved there is what DeliveryTargetBaseDataAccessor reads.
            string store = Directory.CreateDirectory(Path.Combine(ClientDirectoryUtilities.GetDataFileDirectory(), applicationId)).FullName;
            XmlStore.Save(Path.Combine(store, "Application.xml"), application);

            ApplicationSettings settings = ConfigurationManager.GetSettings(applicationId);
            // The plug-in assembly's own version, so the workers' version check matches. A
            // different value is logged and skipped, as the manual-mode test shows.
            settings.ClientVersion = typeof(UpdateServicePlugin).Assembly.GetName().Version.ToString();
            settings.AutoUpdateSetting = autoUpdateSetting;
            // A file URI of the message server folder, so messages.xml and the package files are
            // read straight from disk.
            settings.MessageServer = new Uri(MessageServer).AbsoluteUri;
            settings.Save();
            return settings;
        }

        internal static ComponentDescriptor Component(string componentId, bool enabled)
        {
            ComponentDescriptor component = new ComponentDescriptor();
            component.ComponentId = componentId;
            component.Enabled = enabled;
            return component;
        }

        // A package for the target with one file on the message server
        internal static DeliveryPackage Package(string uniqueId, string targetId)
        {
            string path = Path.Combine(MessageServer, uniqueId + ".msi");
            // The text includes the id, so each package has its own file content and the recorded
            // Size is that text's length on disk.
            File.WriteAllText(path, "package " + uniqueId);
            ContentFile file = new ContentFile();
            file.Name = uniqueId + ".msi";
            file.Url = new Uri(path).AbsoluteUri;
            file.Size = new FileInfo(path).Length;

            DeliveryPackage package = new DeliveryPackage();
            package.UniqueId = uniqueId;
            package.TargetId = targetId;
            package.ApplicationId = "App";
            package.DisplayTitle = uniqueId;
            package.FileContent.Add(file);
            return package;
        }

        internal static void Publish(params DeliveryPackage[] packages)
        {
            using (FileStream stream = File.Create(Path.Combine(MessageServer, "messages.xml")))
            {
                // Overwrites messages.xml with a list whose root element is Messages; only the
                // packages of the last call remain.
                new XmlSerializer(typeof(List<DeliveryPackage>), new XmlRootAttribute("Messages")).Serialize(stream, new List<DeliveryPackage>(packages));
            }
        }

        /// <summary>
        /// The whole client log written so far, or an empty string while no log file exists.
        /// </summary>
        internal static string Log()
        {
            string path = Path.Combine(Logs, Logger.DefaultLogFileName);
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            // Shared for writing, else a line the plug-in writes meanwhile is lost
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Polls every 100 ms for up to 20 seconds and returns false on timeout, so callers assert
        /// on the result rather than hang.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }
    }
}
