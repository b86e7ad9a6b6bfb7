namespace Intuit.Spc.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// The applications this machine has used shared downloads for
    /// </summary>
    public class SharedDownloadsClientDataAccessor : ApplicationIdListDataAccessor
    {
        public SharedDownloadsClientDataAccessor() : base("SharedDownloadsClients.xml")
        {
        }

        public void AddClient(string applicationId)
        {
            Add(applicationId);
        }
    }
}
