/*
 * Describes an update offered by the message server as a set of XML attributes; the enum-typed
 * ones are read and written by their member names.
 */
using System.Xml.Serialization;

namespace Intuit.Spc.Esd.WinClient.Api.Content
{
    /// <summary>
    /// An update offered by the message server
    /// </summary>
    public abstract class UpdatePackage
    {
        [XmlAttribute]
        public string UniqueId { get; set; }

        [XmlAttribute]
        public string DisplayTitle { get; set; }

        [XmlAttribute]
        public string Summary { get; set; }

        [XmlAttribute]
        public string InternalName { get; set; }

        [XmlAttribute]
        public string Domain { get; set; }

        /// <summary>
        /// Major and minor parts of the package's version, as whole numbers.
        /// </summary>
        [XmlAttribute]
        public int MajorVersion { get; set; }

        [XmlAttribute]
        public int MinorVersion { get; set; }

        [XmlAttribute]
        public PublishingPhase PublishingPhase { get; set; }

        [XmlAttribute]
        public UpdateImportance Importance { get; set; }

        /// <summary>
        /// How far the package's files have come: ready, downloading or complete.
        /// </summary>
        [XmlAttribute]
        public DeliveryPackageDownloadPhase DownloadPhase { get; set; }
    }
}
