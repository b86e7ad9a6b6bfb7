using System.Xml.Serialization;

namespace Intuit.Spc.Esd.WinClient.Api.Internal.Content
{
    /// <summary>
    /// A file of a package: its name, the URL it is fetched from and its size
    /// </summary>
    public class ContentFile
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Url { get; set; }

        [XmlAttribute]
        public long Size { get; set; }
    }
}
