/*
 * Carries out inside the service the changes that client programs request over remoting: saving an
 * application's automatic update setting, and opening or closing the shared-downloads firewall
 * ports. A setting change is loaded, written back to Settings.xml, logged and then announced
 * through UpdateSettingUpdated.
 */
using System;
using System.Reflection;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.Client.DataAccess.Portable;
using Intuit.Spc.Esd.WinClient.Api.Configuration;
using Intuit.Spc.Esd.WinClient.Api.Exceptions;
using WindowsFirewall;

namespace Intuit.Spc.Esd.WinClient.Api.Internal.Ipc
{
    /// <summary>
    /// What client programs ask of the service (over IPC) that needs its rights
    /// </summary>
    public class ElevatedUtilities : MarshalByRefObject
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static because the remoting server creates a new instance for each call, so listeners
        /// cannot subscribe to a particular instance.
        /// </summary>
        public static event EventHandler<UpdateSettingUpdatedEventArgs> UpdateSettingUpdated;

        public void SetAutoUpdateSetting(string applicationId, AutomaticUpdateSetting autoUpdateSetting)
        {
            ApplicationSettings settings = ConfigurationManager.GetSettings(applicationId);
            settings.AutoUpdateSetting = autoUpdateSetting;
            settings.Save();
            mLog.Info("AutoUpdateSetting of " + applicationId + " is now " + autoUpdateSetting);

            // Copied to a local first, so a handler removed between the check and the call cannot
            // cause a call on null.
            EventHandler<UpdateSettingUpdatedEventArgs> handler = UpdateSettingUpdated;
            if (handler != null)
            {
                handler(this, new UpdateSettingUpdatedEventArgs(applicationId));
            }
        }

        // Opens the shared-downloads ports while an application serves or uses shared downloads, else (or when asked to) closes them
        public void UpdateSharedDownloadsWindowsFirewallSettings(bool closePorts)
        {
            try
            {
                // open becomes true if any application has the feature enabled and is set to serve
                // or use shared downloads. With no registered applications it stays false, and the
                // ports are closed.
                bool open = false;
                foreach (ApplicationDescriptor application in ApplicationDescriptor.GetAllRegisteredApplications())
                {
                    ApplicationSettings settings = ConfigurationManager.GetSettings(application.ApplicationId);
                    open |= application.SharedDownloadsFeatureEnabled && (settings.SharedDownloadsServer || settings.SharedDownloadsClient);
                }

                SettingsDataAccessor settingsDataAccessor = new SettingsDataAccessor();
                int udpPort = settingsDataAccessor.GetSharedDownloadsServerUdpPort();
                int tcpPort = settingsDataAccessor.GetSharedDownloadsTcpPort();
                // When closePorts is true, both ports are always closed. Example: one application
                // with the feature on and SharedDownloadsClient set, with closePorts false, opens
                // the UDP and the TCP port.
                if (open && !closePorts)
                {
                    FirewallPorts.OpenPort("ESD Shared Downloads", udpPort, "UDP");
                    FirewallPorts.OpenPort("ESD Shared Downloads", tcpPort, "TCP");
                }
                else
                {
                    FirewallPorts.ClosePort(udpPort, "UDP");
                    FirewallPorts.ClosePort(tcpPort, "TCP");
                }

                mLog.Info("Shared downloads ports " + udpPort + "/UDP and " + tcpPort + "/TCP " + (open && !closePorts ? "opened" : "closed"));
            }
            catch (Exception e)
            {
                // Any failure, from reading settings to the firewall calls, reaches the caller
                // only as this exception, with the original as its inner exception.
                throw new FailedToUpdateFirewallSettingsException("Failed to update the shared downloads ports", e);
            }
        }
    }
}
