/*
 * Download stages of a package, with Completed as a second name for DownloadComplete.
 */
namespace Intuit.Spc.Esd.WinClient.Api
{
    public enum DeliveryPackageDownloadPhase
    {
        ReadyToDownload,
        Downloading,
        DownloadComplete,

        // Another name of DownloadComplete
        Completed = DownloadComplete
    }
}
