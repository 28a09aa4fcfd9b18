/*
 * XmlSerializer classes for the WMS 1.3.0 capabilities elements, each bound to the WMS XML
 * namespace, so elements without that namespace do not match them. Unlike 1.1.1, a keyword carries
 * a vocabulary attribute, and HTTP and Get are single objects rather than an array. A Dimension
 * also holds its default, its flags and its values itself, with no separate Extent element.
 */
namespace GeodeWPF.WMS.XML_1_3_0 {
    using System.Xml.Serialization;

    // The parts of the WMS 1.3.0 capabilities schema that the parser reads.

    /// <summary>The rest of the capabilities, read element by element by WMSUtils.</summary>
    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class Capability
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class Keyword
    {
        /// <summary>
        /// vocabulary is optional; when it is absent this is null, and the keyword itself is the
        /// element text.
        /// </summary>
        [XmlAttribute]
        public string vocabulary { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class ContactInformation
    {
        public ContactPersonPrimary ContactPersonPrimary { get; set; }

        public string ContactPosition { get; set; }

        public ContactAddress ContactAddress { get; set; }

        public string ContactVoiceTelephone { get; set; }

        public string ContactFacsimileTelephone { get; set; }

        public string ContactElectronicMailAddress { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class ContactPersonPrimary
    {
        public string ContactPerson { get; set; }

        public string ContactOrganization { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class ContactAddress
    {
        public string AddressType { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string StateOrProvince { get; set; }

        public string PostCode { get; set; }

        public string Country { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class OnlineResource
    {
        /// <summary>
        /// Only an href qualified with the xlink namespace is read; an unqualified one leaves this
        /// null.
        /// </summary>
        [XmlAttribute(Namespace = "http://www.w3.org/1999/xlink")]
        public string href { get; set; }
    }

    /// <summary>
    /// XmlRoot lets a Request element in the WMS namespace be the root when this class is
    /// deserialized on its own, as Style and Dimension also allow.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/wms")]
    [XmlRoot(Namespace = "http://www.opengis.net/wms", IsNullable = false)]
    public class Request
    {
        public OperationType GetMap { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class OperationType
    {
        [XmlElement]
        public string[] Format { get; set; }

        [XmlElement]
        public DCPType[] DCPType { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class DCPType
    {
        /// <summary>
        /// One HTTP object holds one Get. Unlike the 1.1.1 classes there is no array here, so the
        /// structure fixes Get as the one method read.
        /// </summary>
        public HTTP HTTP { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class HTTP
    {
        public Get Get { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class Get
    {
        public OnlineResource OnlineResource { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    [XmlRoot(Namespace = "http://www.opengis.net/wms", IsNullable = false)]
    public class Style
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string Abstract { get; set; }

        [XmlElement]
        public LegendURL[] LegendURL { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    public class LegendURL
    {
        public string Format { get; set; }

        public OnlineResource OnlineResource { get; set; }

        /// <summary>
        /// Legend width and height stay as text here too, so a value that is not a number does not
        /// fail deserialization.
        /// </summary>
        [XmlAttribute]
        public string width { get; set; }

        [XmlAttribute]
        public string height { get; set; }
    }

    [XmlType(Namespace = "http://www.opengis.net/wms")]
    [XmlRoot(Namespace = "http://www.opengis.net/wms", IsNullable = false)]
    public class Dimension
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlAttribute]
        public string units { get; set; }

        [XmlAttribute]
        public string unitSymbol { get; set; }

        /// <summary>
        /// The default value is null when the attribute is absent.
        /// </summary>
        [XmlAttribute]
        public string @default { get; set; }

        /// <summary>
        /// These are xs:boolean, so "true", "false", "1" and "0" are accepted, and an absent
        /// attribute reads as false.
        /// </summary>
        [XmlAttribute]
        public bool multipleValues { get; set; }

        [XmlAttribute]
        public bool nearestValue { get; set; }

        /// <summary>
        /// The dimension's values are the element text, kept as one unparsed string.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }
}
