/*
 * XmlSerializer classes for the WMS 1.1.1 capabilities elements, which carry no XML namespace.
 * They cover service metadata with contact details, the GetMap request, styles with legend images,
 * dimensions and extents. Links are read from xlink:href attributes on OnlineResource, and
 * attribute values such as legend sizes stay as strings.
 */
namespace GeodeWPF.WMS.XML_1_1_1 {
    using System.Xml.Serialization;

    // The parts of the WMS 1.1.1 capabilities DTD that the parser reads.

    [XmlRoot(IsNullable = false)]
    public class Service
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string Abstract { get; set; }

        /// <summary>
        /// XmlArrayItem makes KeywordList the wrapper element, and each Keyword child becomes one
        /// string of the array.
        /// </summary>
        [XmlArrayItem("Keyword")]
        public string[] KeywordList { get; set; }

        public OnlineResource OnlineResource { get; set; }

        public ContactInformation ContactInformation { get; set; }

        public string Fees { get; set; }

        public string AccessConstraints { get; set; }
    }

    public class ContactInformation
    {
        public ContactPersonPrimary ContactPersonPrimary { get; set; }

        public string ContactPosition { get; set; }

        public ContactAddress ContactAddress { get; set; }

        public string ContactVoiceTelephone { get; set; }

        public string ContactFacsimileTelephone { get; set; }

        public string ContactElectronicMailAddress { get; set; }
    }

    public class ContactPersonPrimary
    {
        public string ContactPerson { get; set; }

        public string ContactOrganization { get; set; }
    }

    public class ContactAddress
    {
        public string AddressType { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string StateOrProvince { get; set; }

        public string PostCode { get; set; }

        public string Country { get; set; }
    }

    public class OnlineResource
    {
        /// <summary>
        /// Only an href qualified with the xlink namespace is read; an unqualified href leaves this
        /// null.
        /// </summary>
        [XmlAttribute(Namespace = "http://www.w3.org/1999/xlink")]
        public string href { get; set; }
    }

    [XmlRoot(IsNullable = false)]
    public class Request
    {
        /// <summary>
        /// Only GetMap is mapped, so the serializer passes over any other operation under Request.
        /// </summary>
        public OperationType GetMap { get; set; }
    }

    public class OperationType
    {
        /// <summary>
        /// XmlElement on an array reads the repeated Format elements directly under GetMap, with no
        /// wrapper element.
        /// </summary>
        [XmlElement]
        public string[] Format { get; set; }

        [XmlElement]
        public DCPType[] DCPType { get; set; }
    }

    public class DCPType
    {
        /// <summary>
        /// HTTP is the wrapper element, and each Get child becomes a Get object; a Post child is
        /// not mapped and is skipped.
        /// </summary>
        [XmlArrayItem("Get", typeof(Get))]
        public object[] HTTP { get; set; }
    }

    public class Get
    {
        public OnlineResource OnlineResource { get; set; }
    }

    [XmlRoot(IsNullable = false)]
    public class Style
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string Abstract { get; set; }

        [XmlElement]
        public LegendURL[] LegendURL { get; set; }
    }

    public class LegendURL
    {
        public string Format { get; set; }

        public OnlineResource OnlineResource { get; set; }

        /// <summary>
        /// Width and height are kept as text, so a value that is not a number does not stop
        /// deserialization.
        /// </summary>
        [XmlAttribute]
        public string width { get; set; }

        [XmlAttribute]
        public string height { get; set; }
    }

    [XmlRoot(IsNullable = false)]
    public class Dimension
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlAttribute]
        public string units { get; set; }

        [XmlAttribute]
        public string unitSymbol { get; set; }
    }

    [XmlRoot(IsNullable = false)]
    public class Extent
    {
        [XmlAttribute]
        public string name { get; set; }

        /// <summary>
        /// The @ prefix lets the C# keyword serve as the property for the attribute named default.
        /// </summary>
        [XmlAttribute]
        public string @default { get; set; }

        /// <summary>
        /// multipleValues and nearestValue accept only "0" or "1", and any other text makes
        /// deserialization throw. An absent attribute leaves Item0.
        /// </summary>
        [XmlAttribute]
        public ExtentMultipleValues multipleValues { get; set; }

        [XmlAttribute]
        public ExtentNearestValue nearestValue { get; set; }

        /// <summary>
        /// The extent's values are the element's text, kept as one unparsed string.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    public enum ExtentMultipleValues
    {
        [XmlEnum("0")]
        Item0,

        [XmlEnum("1")]
        Item1,
    }

    public enum ExtentNearestValue
    {
        [XmlEnum("0")]
        Item0,

        [XmlEnum("1")]
        Item1,
    }
}
