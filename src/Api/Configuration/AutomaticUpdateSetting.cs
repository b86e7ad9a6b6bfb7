/*
 * Levels of automatic update checking, downloading and installing for applications or components,
 * with two aliases.
 */
namespace Intuit.Spc.Esd.WinClient.Api.Configuration
{
    public enum AutomaticUpdateSetting
    {
        Disabled,
        NeverOverride,
        AutoCheckAndAuto,
        AutoCheckAndDownloadOnly,
        AutoCheckAndDownloadUninstallInstall,

        // Older names of AutoCheckAndAuto and AutoCheckAndDownloadOnly
        Enabled = AutoCheckAndAuto,
        DownloadOnly = AutoCheckAndDownloadOnly
    }
}
