using System;
using System.Xml.Serialization;
using Intuit.Spc.Esd.WinClient.Api.Content;

namespace Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess
{
    /// <summary>
    /// A background download of a package's files
    /// </summary>
    public class DownloadJob
    {
        public string JobId { get; set; }

        public string PackageId { get; set; }

        public DateTime StartDateTime { get; set; }

        // null while the job is open
        public DateTime? FinishDateTime { get; set; }

        [XmlIgnore]
        public DeliveryPackage DeliveryPackage { get; set; }
    }
}
