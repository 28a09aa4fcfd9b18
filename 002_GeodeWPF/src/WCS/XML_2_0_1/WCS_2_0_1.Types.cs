/*
 * Maps WCS 2.0 capabilities, coverage descriptions and OWS 2.0 exception reports onto classes for
 * XmlSerializer, reaching into GML 3.2 for envelopes and grids and into GMLCOV and SWE for data
 * record fields. Each field is bound by attributes to an element, attribute or text node in one of
 * those namespaces. A field of type object accepts one named element type, so callers cast it.
 * Base classes list their subclasses through XmlInclude, which lets a base-typed field hold
 * derived grid and geometry objects. Only DirectPositionType turns coordinate text into numbers;
 * bounding box corners and grid limits stay as text.
 */
namespace GeodeWPF.WCS.XML_2_0_1 {
    using System.Linq;
    using System.Xml;
    using System.Xml.Serialization;

    // The parts of the WCS 2.0, OWS 2.0, GML 3.2, GMLCOV and SWE schemas that the parser reads;
    // the GML geometry types without members only complete the XmlInclude list of
    // AbstractGeometryType.

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    [XmlRoot(Namespace = "http://www.opengis.net/ows/2.0", IsNullable = false)]
    public class ExceptionReport
    {
        /// <summary>
        /// Each Exception child of the OWS 2.0 ExceptionReport root becomes one entry.
        /// </summary>
        [XmlElement("Exception")]
        public ExceptionType[] Exception;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class ExceptionType
    {
        [XmlElement("ExceptionText")]
        public string[] ExceptionText;

        [XmlAttribute]
        public string exceptionCode;

        [XmlAttribute]
        public string locator;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class LanguageStringType
    {
        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class KeywordsType
    {
        [XmlElement("Keyword")]
        public LanguageStringType[] Keyword;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    [XmlRoot(Namespace = "http://www.opengis.net/ows/2.0", IsNullable = false)]
    public class OperationsMetadata
    {
        [XmlElement("Operation")]
        public Operation[] Operation;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class DCP
    {
        [XmlElement("HTTP")]
        public HTTP Item;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class HTTP
    {
        /// <summary>
        /// As in the OWS 1.1 types, Get and Post share RequestMethodType, so ItemsElementName
        /// records at each index which element an entry came from.
        /// </summary>
        [XmlElement("Get", typeof(RequestMethodType))]
        [XmlElement("Post", typeof(RequestMethodType))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public RequestMethodType[] Items;

        [XmlIgnore]
        public ItemsChoiceType22[] ItemsElementName;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class RequestMethodType
    {
        [XmlAttribute(Namespace = "http://www.w3.org/1999/xlink")]
        public string href;
    }

    [XmlInclude(typeof(BoundingBoxType))]
    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class WGS84BoundingBoxType
    {
        /// <summary>
        /// The OWS corners are plain strings such as "0 0"; unlike the GML envelope, they have no
        /// parsing helper.
        /// </summary>
        public string LowerCorner;

        public string UpperCorner;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class BoundingBoxType : WGS84BoundingBoxType
    {
        [XmlAttribute]
        public string crs;
    }

    /// <summary>
    /// The root element is Capabilities in WCS 2.0; the three OWS sections name the OWS namespace
    /// on their fields, while ServiceMetadata and Contents take the class's WCS namespace.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/wcs/2.0")]
    [XmlRoot("Capabilities", Namespace = "http://www.opengis.net/wcs/2.0", IsNullable = false)]
    public class CapabilitiesType
    {
        [XmlElement(Namespace = "http://www.opengis.net/ows/2.0")]
        public ServiceIdentification ServiceIdentification;

        [XmlElement(Namespace = "http://www.opengis.net/ows/2.0")]
        public ServiceProvider ServiceProvider;

        [XmlElement(Namespace = "http://www.opengis.net/ows/2.0")]
        public OperationsMetadata OperationsMetadata;

        public ServiceMetadataType ServiceMetadata;

        public ContentsType Contents;

        [XmlAttribute]
        public string version;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class ServiceIdentification
    {
        [XmlElement("Title")]
        public LanguageStringType[] Title;

        [XmlElement("Abstract")]
        public LanguageStringType[] Abstract;

        [XmlElement("Keywords")]
        public KeywordsType[] Keywords;

        /// <summary>
        /// Starts as an empty array rather than null, the only array field in this namespace given
        /// a starting value.
        /// </summary>
        [XmlElement("Profile")]
        public string[] Profile = new string[0];

        public string Fees;

        [XmlElement("AccessConstraints")]
        public string[] AccessConstraints;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class ServiceProvider
    {
        public string ProviderName;

        /// <summary>
        /// ServiceContact, ContactInfo and Address nest one class per element, and any missing
        /// level leaves the rest of the chain null, so callers check each step.
        /// </summary>
        public ResponsiblePartySubsetType ServiceContact;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class ResponsiblePartySubsetType
    {
        public ContactType ContactInfo;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class ContactType
    {
        public AddressType Address;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class AddressType
    {
        /// <summary>
        /// DeliveryPoint and ElectronicMailAddress repeat, each element adding one string; the
        /// other address parts are single elements.
        /// </summary>
        [XmlElement("DeliveryPoint")]
        public string[] DeliveryPoint;

        public string City;

        public string AdministrativeArea;

        public string PostalCode;

        public string Country;

        [XmlElement("ElectronicMailAddress")]
        public string[] ElectronicMailAddress;
    }

    [XmlType(Namespace = "http://www.opengis.net/ows/2.0")]
    public class Operation
    {
        [XmlElement("DCP")]
        public DCP[] DCP;

        [XmlAttribute]
        public string name;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/2.0")]
    public class ServiceMetadataType
    {
        /// <summary>
        /// Each formatSupported element adds one string.
        /// </summary>
        [XmlElement("formatSupported")]
        public string[] formatSupported;

        public ExtensionType Extension;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/2.0")]
    public class ExtensionType
    {
        /// <summary>
        /// XmlAnyElement takes every child of Extension as a raw XmlElement, whatever its name or
        /// namespace, since no other member claims them.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/2.0")]
    public class ContentsType
    {
        [XmlElement("CoverageSummary")]
        public CoverageSummaryType[] CoverageSummary;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/2.0")]
    public class CoverageSummaryType
    {
        [XmlElement("Abstract", Namespace = "http://www.opengis.net/ows/2.0")]
        public LanguageStringType[] Abstract;

        [XmlElement("WGS84BoundingBox", Namespace = "http://www.opengis.net/ows/2.0")]
        public WGS84BoundingBoxType[] WGS84BoundingBox;

        public string CoverageId;

        /// <summary>
        /// XmlQualifiedName reads the element text as a prefixed name and resolves the prefix
        /// against the namespace declarations in scope, so wcs:RectifiedGridCoverage gives Name
        /// RectifiedGridCoverage and the namespace bound to wcs.
        /// </summary>
        public XmlQualifiedName CoverageSubtype;

        public CoverageSubtypeParentType CoverageSubtypeParent;

        [XmlElement("BoundingBox", Namespace = "http://www.opengis.net/ows/2.0")]
        public BoundingBoxType[] BoundingBoxes;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/2.0")]
    public class CoverageSubtypeParentType
    {
        public XmlQualifiedName CoverageSubtype;

        /// <summary>
        /// Each parent may name its own parent, so the subtype hierarchy is a linked chain that
        /// ends at the first level without a CoverageSubtypeParent element.
        /// </summary>
        public CoverageSubtypeParentType CoverageSubtypeParent;
    }

    /// <summary>
    /// The class name differs, but XmlRoot fixes the root element as CoverageDescriptions in WCS
    /// 2.0.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/wcs/2.0")]
    [XmlRoot("CoverageDescriptions", Namespace = "http://www.opengis.net/wcs/2.0", IsNullable = false)]
    public class CoverageDescriptionsType1
    {
        [XmlElement("CoverageDescription")]
        public CoverageDescriptionType[] CoverageDescription;
    }

    [XmlType(Namespace = "http://www.opengis.net/wcs/2.0")]
    public class ServiceParametersType
    {
        public XmlQualifiedName CoverageSubtype;

        public CoverageSubtypeParentType CoverageSubtypeParent;

        /// <summary>
        /// nativeFormat is read as a child element's text here, not as an attribute.
        /// </summary>
        public string nativeFormat;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public abstract class AbstractGMLType
    {
        /// <summary>
        /// The description element's text lands in description.Value.
        /// </summary>
        public StringOrRefType description;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class StringOrRefType
    {
        [XmlText]
        public string Value;
    }

    /// <summary>
    /// XmlInclude lets an AbstractFeatureType field hold a CoverageDescriptionType.
    /// </summary>
    [XmlInclude(typeof(CoverageDescriptionType))]
    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public abstract class AbstractFeatureType : AbstractGMLType
    {
        public BoundingShapeType boundedBy;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class BoundingShapeType
    {
        /// <summary>
        /// Only an Envelope child is recognized, so Item is an EnvelopeType or null, and callers
        /// cast it.
        /// </summary>
        [XmlElement("Envelope", typeof(EnvelopeType))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class EnvelopeType
    {
        /// <summary>
        /// The corners are DirectPositionType, so their Position yields parsed coordinates;
        /// srsName, srsDimension and axisLabels stay as attribute text, with axisLabels one
        /// space-separated string.
        /// </summary>
        [XmlElement("lowerCorner")]
        public DirectPositionType LowerCorner;

        [XmlElement("upperCorner")]
        public DirectPositionType UpperCorner;

        [XmlAttribute]
        public string srsName;

        [XmlAttribute]
        public string srsDimension;

        [XmlAttribute]
        public string axisLabels;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class DirectPositionType
    {
        /// <summary>
        /// Position parses Text anew on each read: it splits on any whitespace, drops empty pieces
        /// and parses each with the invariant culture, so "  1.5 -2e3 " gives 1.5 and -2000;
        /// whitespace-only text gives an empty array, a null Text throws NullReferenceException and
        /// a non-numeric piece throws FormatException.
        /// </summary>
        [XmlText]
        public string Text;

        /// <summary>The coordinates of Text.</summary>
        [XmlIgnore]
        public double[] Position => Text.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// An srsName on the position itself, apart from the one on an enclosing envelope.
        /// </summary>
        [XmlAttribute]
        public string srsName;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class CoverageFunctionType
    {
        /// <summary>
        /// Only a GridFunction child is recognized; Item is a GridFunctionType or null.
        /// </summary>
        [XmlElement("GridFunction", typeof(GridFunctionType))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class GridFunctionType
    {
        public SequenceRuleType sequenceRule;

        /// <summary>
        /// startPoint stays unsplit text.
        /// </summary>
        public string startPoint;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class SequenceRuleType
    {
        /// <summary>
        /// An array attribute is read as a whitespace-separated list, so axisOrder="+2 +1" yields
        /// the two strings "+2" and "+1".
        /// </summary>
        [XmlAttribute]
        public string[] axisOrder;
    }

    /// <summary>
    /// With no members, a metadata element reads as an empty object and its content is skipped.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/gmlcov/1.0")]
    public class metadata
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gmlcov/1.0")]
    public class DataRecordPropertyType
    {
        /// <summary>
        /// The DataRecord child is taken from the SWE namespace, although this wrapper is in
        /// GMLCOV.
        /// </summary>
        [XmlElement(Namespace = "http://www.opengis.net/swe/2.0")]
        public DataRecordType DataRecord;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class DataRecordType
    {
        /// <summary>
        /// Each field element adds one entry, in document order.
        /// </summary>
        [XmlElement("field")]
        public DataRecordTypeField[] field;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class DataRecordTypeField
    {
        /// <summary>
        /// Only a Quantity child is recognized, so Item is a QuantityType or null; name comes from
        /// the field element's attribute.
        /// </summary>
        [XmlElement("Quantity", typeof(QuantityType))]
        public object Item;

        [XmlAttribute]
        public string name;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class QuantityType
    {
        public string description;

        /// <summary>
        /// uom, nilValues and constraint each wrap one more level, reached as uom.code,
        /// nilValues.NilValues.nilValue and constraint.AllowedValues.
        /// </summary>
        public UnitReference uom;

        public NilValuesPropertyType nilValues;

        public AllowedValuesPropertyType constraint;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class UnitReference
    {
        [XmlAttribute]
        public string code;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class NilValuesPropertyType
    {
        public NilValuesType NilValues;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class NilValuesType
    {
        [XmlElement("nilValue")]
        public NilValue[] nilValue;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class NilValue
    {
        [XmlAttribute]
        public string reason;

        /// <summary>
        /// Value keeps the nil value's text unparsed, and reason comes from its attribute.
        /// </summary>
        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class AllowedValuesPropertyType
    {
        public AllowedValuesType AllowedValues;
    }

    [XmlType(Namespace = "http://www.opengis.net/swe/2.0")]
    public class AllowedValuesType
    {
        /// <summary>
        /// Each interval element adds one string with its bounds as unsplit text;
        /// significantFigures also stays as text.
        /// </summary>
        [XmlElement("interval")]
        public string[] interval;

        public string significantFigures;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class GridType : AbstractGeometryType
    {
        /// <summary>
        /// limits reaches the index range through limits.GridEnvelope, whose low and high stay as
        /// text.
        /// </summary>
        public GridLimitsType limits;

        /// <summary>
        /// Each axisLabels element adds one string, so a single element listing several labels
        /// stays one unsplit entry.
        /// </summary>
        [XmlElement("axisLabels")]
        public string[] AxisLabels;

        [XmlAttribute]
        public string dimension;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class GridLimitsType
    {
        public GridEnvelopeType GridEnvelope;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class GridEnvelopeType
    {
        public string low;

        public string high;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class RectifiedGridType : GridType
    {
        /// <summary>
        /// origin reaches its coordinates through Point.Item, and each offsetVector element is a
        /// DirectPositionType, so Position parses both.
        /// </summary>
        public PointPropertyType origin;

        [XmlElement("offsetVector")]
        public DirectPositionType[] offsetVector;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class PointPropertyType
    {
        public PointType Point;
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class PointType : AbstractGeometricPrimitiveType
    {
        /// <summary>
        /// Only a pos child is recognized; Item is a DirectPositionType or null.
        /// </summary>
        [XmlElement("pos", typeof(DirectPositionType))]
        public object Item;
    }

    /// <summary>
    /// Adds no members to GridType, and being abstract it is used only through derived classes.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public abstract class AbstractReferenceableGridType : GridType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public abstract class AbstractGeometricPrimitiveType : AbstractGeometryType
    {
    }

    /// <summary>
    /// These geometry classes have no members of their own, so reading one fills only what it
    /// inherits and skips the rest of its content.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public abstract class AbstractCurveType : AbstractGeometricPrimitiveType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class CompositeCurveType : AbstractCurveType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class LineStringType : AbstractCurveType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class OrientableCurveType : AbstractCurveType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class CurveType : AbstractCurveType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public abstract class AbstractSurfaceType : AbstractGeometricPrimitiveType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class CompositeSurfaceType : AbstractSurfaceType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class PolygonType : AbstractSurfaceType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class OrientableSurfaceType : AbstractSurfaceType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class SurfaceType : AbstractSurfaceType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class TinType : SurfaceType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public abstract class AbstractSolidType : AbstractGeometricPrimitiveType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class CompositeSolidType : AbstractSolidType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class SolidType : AbstractSolidType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class GeometricComplexType : AbstractGeometryType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public abstract class AbstractGeometricAggregateType : AbstractGeometryType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class SimpleMultiPointType : AbstractGeometryType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class MultiSolidType : AbstractGeometricAggregateType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class MultiSurfaceType : AbstractGeometricAggregateType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class MultiCurveType : AbstractGeometricAggregateType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class MultiPointType : AbstractGeometricAggregateType
    {
    }

    [XmlType(Namespace = "http://www.opengis.net/gml/3.2")]
    public class MultiGeometryType : AbstractGeometricAggregateType
    {
    }

    /// <summary>
    /// IncludeInSchema = false keeps this enum out of exported schemas; Get and Post must match the
    /// element names exactly.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/ows/2.0", IncludeInSchema = false)]
    public enum ItemsChoiceType22
    {
        Get,

        Post,
    }

    /// <summary>
    /// The member names are matched to element local names in GML 3.2, so renaming one changes
    /// which element it stands for; IncludeInSchema = false keeps it out of exported schemas.
    /// </summary>
    [XmlType(Namespace = "http://www.opengis.net/gml/3.2", IncludeInSchema = false)]
    public enum DomainSetElementType
    {
        domainSet,

        gridDomain,

        multiCurveDomain,

        multiPointDomain,

        multiSolidDomain,

        multiSurfaceDomain,

        rectifiedGridDomain,
    }
}
