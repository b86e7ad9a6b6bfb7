/*
 * Two download source choices, taken by FileManager.DownloadContentInBackground.
 */
namespace Intuit.Spc.Esd.Client.DataAccess.Portable
{
    public enum DownloadMode
    {
        PeersOrServer,
        ServerOnly
    }
}
