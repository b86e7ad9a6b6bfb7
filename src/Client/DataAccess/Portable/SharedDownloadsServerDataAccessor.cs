namespace Intuit.Spc.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// The applications this machine has served shared downloads for
    /// </summary>
    public class SharedDownloadsServerDataAccessor : ApplicationIdListDataAccessor
    {
        public SharedDownloadsServerDataAccessor() : base("SharedDownloadsServers.xml")
        {
        }

        public void AddServer(string applicationId)
        {
            Add(applicationId);
        }
    }
}
