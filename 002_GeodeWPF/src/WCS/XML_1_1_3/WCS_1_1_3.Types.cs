/*
 * Maps WCS 1.1 capabilities, coverage descriptions and OWS 1.1 exception reports onto classes for
 * XmlSerializer, each field tied by attributes to an element, attribute or text node. The classes
 * share names with those of the other WCS versions but sit in their own C# namespace, so each
 * version is read through its own root types. Classes in the WCS 1.1 namespace nest OWS 1.1 types
 * by naming the OWS namespace on the field, since a field without it is read from the namespace of
 * its own class. Absent elements leave fields null, and coordinates and grid values stay as text.
 */
namespace GeodeWPF.WCS.XML_1_1_3 {
    using System.Xml;
    using System.Xml.Serialization;

    // The parts of the WCS 1.1 and OWS 1.1 schemas that the parser reads.

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    [XmlRoot(Namespace = "http://www.opengis.net/ows/1.1", IsNullable = false)]
    public class ExceptionReport
    {
        /// <summary>
        /// XmlRoot gives no name, so the root element is ExceptionReport in OWS 1.1; each Exception
        /// child is one entry.
        /// </summary>
        [XmlElement("Exception")]
        public ExceptionType[] Exception;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class ExceptionType
    {
        /// <summary>
        /// Every ExceptionText child adds one string, so one exception may carry several messages.
        /// </summary>
        [XmlElement("ExceptionText")]
        public string[] ExceptionText;

        [XmlAttribute]
        public string exceptionCode;

        [XmlAttribute]
        public string locator;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class LanguageStringType
    {
        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class KeywordsType
    {
        [XmlElement("Keyword")]
        public LanguageStringType[] Keyword;
    }

    /// <summary>
    /// With its own XmlRoot, OperationsMetadata can also be read as a document on its own, besides
    /// as a child of Capabilities.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    [XmlRoot(Namespace = "http://www.opengis.net/ows/1.1", IsNullable = false)]
    public class OperationsMetadata
    {
        [XmlElement("Operation")]
        public Operation[] Operation;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class DCP
    {
        [XmlElement("HTTP")]
        public HTTP Item;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class HTTP
    {
        /// <summary>
        /// Get and Post both map to RequestMethodType, so XmlSerializer needs ItemsElementName to
        /// tell them apart; the arrays run in parallel, so a Get followed by a Post fills Items[0]
        /// and Items[1] with their hrefs and ItemsElementName with Get and Post.
        /// </summary>
        [XmlElement("Get", typeof(RequestMethodType))]
        [XmlElement("Post", typeof(RequestMethodType))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public RequestMethodType[] Items;

        /// <summary>
        /// The serializer fills this from the element names; XmlIgnore keeps it from being read as
        /// XML content itself.
        /// </summary>
        [XmlIgnore]
        public ItemsChoiceType11[] ItemsElementName;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class RequestMethodType
    {
        /// <summary>
        /// Read only from an href attribute in the XLink namespace.
        /// </summary>
        [XmlAttribute(Namespace = "http://www.w3.org/1999/xlink")]
        public string href;
    }

    /// <summary>
    /// XmlInclude lets a WGS84BoundingBoxType field hold a BoundingBoxType, which adds crs;
    /// LowerCorner and UpperCorner stay as unsplit text such as "-180 -90".
    /// </summary>
    [XmlInclude(typeof(BoundingBoxType))]
    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class WGS84BoundingBoxType
    {
        public string LowerCorner;

        public string UpperCorner;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class BoundingBoxType : WGS84BoundingBoxType
    {
        [XmlAttribute]
        public string crs;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/1.1")]
    [XmlRoot(Namespace = "http://www.opengis.net/wcs/1.1", IsNullable = false)]
    public class Capabilities
    {
        /// <summary>
        /// ServiceIdentification and OperationsMetadata sit in the OWS namespace under a WCS root,
        /// so the field must name that namespace; Contents takes the class's own.
        /// </summary>
        [XmlElement(Namespace = "http://www.opengis.net/ows/1.1")]
        public ServiceIdentification ServiceIdentification;

        [XmlElement(Namespace = "http://www.opengis.net/ows/1.1")]
        public OperationsMetadata OperationsMetadata;

        public Contents Contents;

        [XmlAttribute]
        public string version;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class ServiceIdentification
    {
        [XmlElement("Title")]
        public LanguageStringType[] Title;

        [XmlElement("Abstract")]
        public LanguageStringType[] Abstract;

        [XmlElement("Keywords")]
        public KeywordsType[] Keywords;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class Operation
    {
        [XmlElement("DCP")]
        public DCP[] DCP;

        [XmlElement("Parameter")]
        public DomainType[] Parameter;

        /// <summary>
        /// The name attribute tells which operation this is; a caller looking for one operation has
        /// to compare it.
        /// </summary>
        [XmlAttribute]
        public string name;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class DomainType
    {
        /// <summary>
        /// XmlArray and XmlArrayItem together read an AllowedValues wrapper holding Value children,
        /// so a Parameter named format with two Value elements gives name "format" and a two-entry
        /// Values array.
        /// </summary>
        [XmlArray("AllowedValues")]
        [XmlArrayItem("Value")]
        public ValueType[] Values;

        [XmlAttribute]
        public string name;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class ValueType
    {
        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/1.1")]
    public class Contents
    {
        [XmlElement("CoverageSummary")]
        public CoverageSummaryType[] CoverageSummary;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/1.1")]
    public class CoverageSummaryType
    {
        [XmlElement("Abstract", Namespace = "http://www.opengis.net/ows/1.1")]
        public LanguageStringType[] Abstract;

        /// <summary>
        /// WGS84BoundingBox and BoundingBox elements go to separate arrays by element name; only
        /// the BoundingBoxes entries carry crs.
        /// </summary>
        [XmlElement("WGS84BoundingBox", Namespace = "http://www.opengis.net/ows/1.1")]
        public WGS84BoundingBoxType[] WGS84BoundingBox;

        [XmlElement("BoundingBox", Namespace = "http://www.opengis.net/ows/1.1")]
        public BoundingBoxType[] BoundingBoxes;

        /// <summary>
        /// Each SupportedFormat element adds one string.
        /// </summary>
        [XmlElement("SupportedFormat")]
        public string[] SupportedFormat;

        public string Identifier;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/1.1")]
    [XmlRoot(Namespace = "http://www.opengis.net/wcs/1.1", IsNullable = false)]
    public class CoverageDescriptions
    {
        [XmlElement("CoverageDescription")]
        public CoverageDescriptionType[] CoverageDescription;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/1.1")]
    public class CoverageDescriptionType
    {
        public string Identifier;

        public CoverageDomainType Domain;

        [XmlElement("SupportedFormat")]
        public string[] SupportedFormat;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/1.1")]
    public class CoverageDomainType
    {
        public SpatialDomainType SpatialDomain;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/1.1")]
    public class SpatialDomainType
    {
        /// <summary>
        /// As in the summary, the two kinds of box are split by element name, and either array is
        /// null when none of its elements occur.
        /// </summary>
        [XmlElement("BoundingBox", Namespace = "http://www.opengis.net/ows/1.1")]
        public BoundingBoxType[] BoundingBoxes;

        [XmlElement("WGS84BoundingBox", Namespace = "http://www.opengis.net/ows/1.1")]
        public WGS84BoundingBoxType[] WGS84BoundingBoxes;

        public GridCrsType GridCRS;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/1.1")]
    public class GridCrsType
    {
        /// <summary>
        /// All four grid values stay as raw element text; GridOrigin and GridOffsets are not split
        /// into numbers here.
        /// </summary>
        public string GridBaseCRS;

        public string GridType;

        public string GridOrigin;

        public string GridOffsets;
    }

    /// <summary>
    /// IncludeInSchema = false keeps this enum out of exported schemas; its member names must equal
    /// the element names Get and Post, since the serializer matches them by name.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/ows/1.1", IncludeInSchema = false)]
    public enum ItemsChoiceType11
    {
        Get,

        Post,
    }
}
