/*
 * Maps WCS 1.0.0 capabilities, coverage descriptions and exception reports onto plain classes for
 * XmlSerializer. Each root class carries XmlRoot, and each field is tied to an element, attribute
 * or text node in the WCS, GML, OWS or XLink namespace by its XmlElement, XmlAttribute or XmlText
 * attribute. A field with no such attribute is read from a child element of its own name. Absent
 * elements leave fields null, and elements with no matching field are skipped. Derived types are
 * listed through XmlInclude so that a base-typed field can hold them.
 */
namespace GeodeWPF.WCS.XML_1_0_0 {
    using System.Xml;
    using System.Xml.Serialization;

    // The parts of the WCS 1.0.0 schema that the parser reads; the last seven only complete
    // the types of WCS_1_0_0.Types.cs, and no parser reads them.

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    [XmlRoot("ExceptionReport", Namespace = "http://www.opengis.net/ows/1.1", IsNullable = false)]
    public class ExceptionReport
    {
        /// <summary>
        /// Each Exception child becomes one entry; the root is bound to the OWS 1.1 namespace, so a
        /// report root in any other namespace does not match this class.
        /// </summary>
        [XmlElement("Exception")]
        public ExceptionType[] Exception;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/1.1")]
    public class ExceptionType
    {
        [XmlElement("ExceptionText")]
        public string[] ExceptionText;

        /// <summary>
        /// exceptionCode and locator are read from attributes with no namespace prefix.
        /// </summary>
        [XmlAttribute]
        public string exceptionCode;

        [XmlAttribute]
        public string locator;
    }

    /// <summary>
    /// The root element is WCS_Capabilities rather than the class name; Service, Capability and
    /// ContentMetadata are child elements of those names in the WCS namespace, and version is the
    /// root's attribute.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    [XmlRoot("WCS_Capabilities", Namespace = "http://www.opengis.net/wcs", IsNullable = false)]
    public class WCS_CapabilitiesType
    {
        public ServiceType Service;

        public WCSCapabilityType Capability;

        public ContentMetadata ContentMetadata;

        [XmlAttribute]
        public string version;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class AbstractDescriptionType
    {
        /// <summary>
        /// The description and name elements land in description1 and name1; the strings in the
        /// attributes, not the field names, are what the XML must match.
        /// </summary>
        [XmlElement("description")]
        public string description1;

        [XmlElement("name")]
        public string name1;

        public string label;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class CodeListType
    {
        [XmlAttribute]
        public string codeSpace;

        /// <summary>
        /// The element text goes to Text and codeSpace comes from the attribute, so a formats
        /// element with text image/tiff and no codeSpace gives Text "image/tiff" and codeSpace
        /// null.
        /// </summary>
        [XmlText]
        public string Text;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class keywords
    {
        [XmlElement("keyword")]
        public string[] keyword;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class WCSCapabilityTypeRequest
    {
        /// <summary>
        /// With no XmlArray, the wrapper element takes the field's name: a DescribeCoverage element
        /// whose DCPType children each become one entry, and likewise for GetCoverage.
        /// </summary>
        [XmlArrayItem("DCPType", IsNullable = false)]
        public DCPTypeType[] DescribeCoverage;

        [XmlArrayItem("DCPType", IsNullable = false)]
        public DCPTypeType[] GetCoverage;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class DCPTypeType
    {
        /// <summary>
        /// HTTP is a wrapper whose Get children become DCPTypeTypeGet objects in an object array,
        /// so callers cast; children under any other name are skipped.
        /// </summary>
        [XmlArrayItem("Get", typeof(DCPTypeTypeGet), IsNullable = false)]
        public object[] HTTP;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class DCPTypeTypeGet
    {
        public OnlineResourceType OnlineResource;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class OnlineResourceType
    {
        /// <summary>
        /// Matched only as an href attribute in the XLink namespace; an href with no namespace is
        /// not read into this field.
        /// </summary>
        [XmlAttribute(Namespace = "http://www.w3.org/1999/xlink")]
        public string href;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class ContentMetadata
    {
        [XmlElement("CoverageOfferingBrief")]
        public CoverageOfferingBriefType[] CoverageOfferingBrief;
    }

    /// <summary>
    /// XmlInclude lets a field typed as this class hold a CoverageOfferingType, which adds the
    /// domain, CRS, format and interpolation sections.
    /// </summary>
    [XmlInclude(typeof(CoverageOfferingType))]
    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class CoverageOfferingBriefType : AbstractDescriptionType
    {
        public LonLatEnvelopeType lonLatEnvelope;

        [XmlElement("keywords")]
        public keywords[] keywords;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class LonLatEnvelopeType
    {
        /// <summary>
        /// Each pos element, taken from the GML namespace although the class is in WCS, becomes one
        /// entry with its coordinates left as unsplit text.
        /// </summary>
        [XmlElement("pos", Namespace = "http://www.opengis.net/gml")]
        public DirectPositionType[] pos;

        [XmlAttribute]
        public string srsName;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml")]
    public class DirectPositionType
    {
        [XmlText]
        public string Text;
    }

    /// <summary>
    /// XmlRoot gives no name, so the root element is CoverageDescription; each CoverageOffering
    /// child is read as the full CoverageOfferingType.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    [XmlRoot(Namespace = "http://www.opengis.net/wcs", IsNullable = false)]
    public class CoverageDescription
    {
        [XmlElement("CoverageOffering")]
        public CoverageOfferingType[] CoverageOffering;

        [XmlAttribute]
        public string version;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class CoverageOfferingType : CoverageOfferingBriefType
    {
        public DomainSetType domainSet;

        public SupportedCRSsType supportedCRSs;

        public SupportedFormatsType supportedFormats;

        public SupportedInterpolationsType supportedInterpolations;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class DomainSetType
    {
        public SpatialDomainType spatialDomain;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class SpatialDomainType
    {
        [XmlElement("Envelope", Namespace = "http://www.opengis.net/gml")]
        public EnvelopeType[] envelopes;

        /// <summary>
        /// One array takes both element names in document order: a Grid element yields a GridType
        /// and a RectifiedGrid element a RectifiedGridType, so callers test the runtime type of
        /// each entry.
        /// </summary>
        [XmlElement("Grid", typeof(GridType), Namespace = "http://www.opengis.net/gml")]
        [XmlElement("RectifiedGrid", typeof(RectifiedGridType), Namespace = "http://www.opengis.net/gml")]
        public GridType[] grids;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml")]
    public class EnvelopeType
    {
        [XmlElement("pos")]
        public DirectPositionType[] pos;

        [XmlAttribute]
        public string srsName;
    }

    [XmlInclude(typeof(RectifiedGridType))]
    [XmlType(Namespace = "http://www.opengis.net/gml")]
    public class GridType
    {
        public GridLimitsType limits;

        [XmlElement("axisName")]
        public string[] axisName;

        [XmlAttribute]
        public string dimension;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml")]
    public class GridLimitsType
    {
        public GridEnvelopeType GridEnvelope;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml")]
    public class GridEnvelopeType
    {
        /// <summary>
        /// low and high are kept as raw element text, such as "0 0", and are not split into numbers
        /// here.
        /// </summary>
        public string low;

        public string high;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml")]
    public class RectifiedGridType : GridType
    {
        /// <summary>
        /// Each offsetVector element is one entry whose text stays unparsed.
        /// </summary>
        [XmlElement("offsetVector")]
        public VectorType[] offsetVector;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml")]
    public class VectorType
    {
        [XmlText]
        public string Text;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class SupportedFormatsType
    {
        [XmlElement("formats")]
        public CodeListType[] formats;

        /// <summary>
        /// nativeFormat is an attribute on the element, while formats are repeated child elements,
        /// each with its own optional codeSpace.
        /// </summary>
        [XmlAttribute]
        public string nativeFormat;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class SupportedInterpolationsType
    {
        [XmlElement("interpolationMethod")]
        public InterpolationMethodType[] interpolationMethod;
    }

    /// <summary>
    /// Having no members, each of these classes reads as an empty object, and all content inside
    /// its element is skipped.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class ResponsiblePartyType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class axisDescription
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class valueEnumType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class AxisDescriptionTypeValues
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class DomainSubsetType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class RangeSubsetTypeAxisSubset
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs")]
    public class OutputType
    {
    }
}
