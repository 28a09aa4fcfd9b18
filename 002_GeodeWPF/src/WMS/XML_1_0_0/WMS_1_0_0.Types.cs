/*
 * XmlSerializer classes for the WMS 1.0.0 capabilities elements, which have no namespace. They
 * cover the service description, the request list and styles.
 */
namespace GeodeWPF.WMS.XML_1_0_0 {
    using System.Xml.Serialization;

    // The parts of the WMS 1.0.0 capabilities DTD that the parser reads.

    [XmlRoot(IsNullable = false)]
    public class Service
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string Abstract { get; set; }

        public string Keywords { get; set; }

        public string OnlineResource { get; set; }

        public string Fees { get; set; }

        public string AccessConstraints { get; set; }
    }

    [XmlRoot(IsNullable = false)]
    public class Request
    {
        [XmlElement("Capabilities", typeof(Capabilities))]
        public object[] Items { get; set; }
    }

    public class Capabilities
    {
        /// <summary>
        /// Each format is an empty element, and the array gets one GIF, PNG or JPEG object per
        /// element. A format's name therefore comes only from the object's type.
        /// </summary>
        [XmlArrayItem("GIF", typeof(GIF))]
        [XmlArrayItem("PNG", typeof(PNG))]
        [XmlArrayItem("JPEG", typeof(JPEG))]
        public object[] Format { get; set; }
    }

    public class GIF
    {
    }

    public class PNG
    {
    }

    public class JPEG
    {
    }

    [XmlRoot(IsNullable = false)]
    public class Style
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string Abstract { get; set; }
    }
}
