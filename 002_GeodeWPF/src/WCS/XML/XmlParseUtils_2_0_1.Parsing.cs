/*
 * Turns deserialized WCS 2.0.1 XML objects into the model's coverage, domain, range and contact
 * types. A coverage description takes this path: its domain is built from a rectified or plain
 * grid, and its axis order defaults to 1..N unless a grid function overrides it. The CRS axis
 * labels and the envelope bounds are then read through that axis order, and a resolution is found
 * by projecting the offset vectors into EPSG:4326. Capabilities summaries take a shorter path that
 * only collects bounding boxes, WGS84 bounds and the subtype chain, which is read by reflection.
 * The domain's AxisOrder must be set before GetCrsAxes, GetCrsBounds and CalcLatLonRes run,
 * because each of them indexes with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;

using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WCS.XML_2_0_1;
using GeodeWPF.WebUtils;

using GeodeWPFInterop.CoordLib;
using System.Web;
using System.Runtime.CompilerServices;

namespace GeodeWPF.WCS.XML
{
    partial class XmlParseUtils_2_0_1
    {

        #region Parsing of coverage descriptions

        /// <summary>
        /// Gives a range description only when the data record has exactly one field and that
        /// field's item is a QuantityType; zero or several fields, or any other item type, yield
        /// null.
        /// </summary>
        private static RangeDescription GetRangeDescription(DataRecordPropertyType rangeType)
        {
            if (rangeType?.DataRecord?.field == null)
                return null;
            else if (rangeType.DataRecord.field.Length != 1)
                return null;

            var desc = rangeType.DataRecord.field[0];
            if (desc.Item == null)
                return null;

            RangeDescription rangeDesc = null;
            if (desc.Item is QuantityType)
                rangeDesc = CreateRangeDescription(desc.Item as QuantityType);

            return rangeDesc;
        }


        /// <summary>
        /// Reads the description and unit code straight from the quantity; the blank value,
        /// significant figures and min/max stay unset unless their optional XML parts are present.
        /// </summary>
        private static RangeDescription CreateRangeDescription(QuantityType quantity)
        {
            var rangeInfo = new RangeDescription()
            {
                Description = quantity.description,
                UnitOfMeasurement = quantity.uom.code
            };

            // A blank value is taken only when exactly one nil value is listed; for example
            // "-9999" becomes -9999.0 under the invariant culture, while zero or several nil
            // values leave BlankValue unset.
            if (quantity.nilValues?.NilValues?.nilValue?.Length == 1)
                rangeInfo.BlankValue = double.Parse(quantity.nilValues.NilValues.nilValue[0].Value, CultureInfo.InvariantCulture);

            if (quantity.constraint?.AllowedValues != null)
            {
                AllowedValuesType allow = quantity.constraint.AllowedValues;
                if (allow.significantFigures != null)
                    rangeInfo.SignificantFigures = int.Parse(allow.significantFigures, CultureInfo.InvariantCulture);

                if (allow.interval != null && allow.interval.Length == 1)
                {
                    // Splitting with a null separator array splits on any whitespace and drops
                    // empty entries, so "0   255" still gives two values.
                    var rangeValues = allow.interval[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (rangeValues.Length == 2)
                    {
                        // The two values go through Min and Max, so an interval written high-first
                        // such as "100 -5" still gives MinValue -5 and MaxValue 100.
                        var hi = double.Parse(rangeValues[0], CultureInfo.InvariantCulture);
                        var lo = double.Parse(rangeValues[1], CultureInfo.InvariantCulture);
                        rangeInfo.MinValue = Math.Min(hi, lo);
                        rangeInfo.MaxValue = Math.Max(hi, lo);
                    }
                }
            }

            return rangeInfo;
        }

        /// <summary>
        /// Returns null when the domain set has no item, or when the item is neither a rectified
        /// grid nor a plain grid.
        /// </summary>
        private static DomainDescription GetDomainDescription(DomainSetType rawDomainSet)
        {
            if (rawDomainSet?.Item == null)
            {
                return null;
            }

            DomainDescription domain = null;
            // The rectified grid is tested first, so a rectified grid that is also a GridType
            // reaches the overload that reads its origin and offset vectors.
            if (rawDomainSet.Item is RectifiedGridType)
                domain = CreateGridDescription(rawDomainSet.Item as RectifiedGridType);
            else if (rawDomainSet.Item is GridType)
                domain = CreateGridDescription(rawDomainSet.Item as GridType);

            return domain;
        }

        /// <summary>
        /// Note this logic could look a bit cleaner / could be then be simplified by falling back to how 1.1 does it
        /// But there seem to bea few more details that could be dealt with well later (related to the possibility of covergages
        /// not being grids or rectified grids).
        /// </summary>
        /// <param name="rawGrid"></param>
        /// <returns></returns>
        private static DomainDescription CreateGridDescription(GridType rawGrid)
        {
            // A plain grid carries no georeferencing, so grid indices serve as coordinates: the
            // origin is the low limit and the offset vectors are unit vectors.
            DomainDescription grid = new DomainDescription();
            grid.NumDimensions = int.Parse(rawGrid.dimension, CultureInfo.InvariantCulture);
            grid.LowLimits = ParseGridCoordinates(rawGrid.limits.GridEnvelope.low);
            grid.HighLimits = ParseGridCoordinates(rawGrid.limits.GridEnvelope.high);
            // Only the first AxisLabels entry is used, split on whitespace; when there are no
            // labels the result is null.
            grid.AxisLabels = rawGrid.AxisLabels?.First().Split();
            grid.SrsName = rawGrid.srsName;
            // Origin and LowLimits refer to the same array, so changing the elements of one also
            // changes the other.
            grid.Origin = grid.LowLimits;
            grid.OffsetVectors = new double[grid.NumDimensions][];

            // Builds an identity matrix, one row per dimension; for two dimensions this gives
            // [1,0] and [0,1].
            for (var i = 0; i < grid.NumDimensions; i++)
            {
                var v = new double[grid.NumDimensions];
                v[i] = 1;
                grid.OffsetVectors[i] = v;
            }

            return grid;
        }

        /// <summary>
        /// Unlike the plain grid, the origin and the offset vectors here come from the XML, and the
        /// SRS may be found on the grid, the origin or an offset vector.
        /// </summary>
        private static DomainDescription CreateGridDescription(RectifiedGridType rawGrid)
        {
            DomainDescription grid = new DomainDescription()
            {
                NumDimensions = int.Parse(rawGrid.dimension, CultureInfo.InvariantCulture),
                LowLimits = ParseGridCoordinates(rawGrid.limits.GridEnvelope.low),
                HighLimits = ParseGridCoordinates(rawGrid.limits.GridEnvelope.high),
                AxisLabels = rawGrid.AxisLabels?.First().Split(),
                SrsName = rawGrid.srsName,
            };

            // The origin is set only when the point holds a DirectPositionType; otherwise Origin
            // stays unset.
            if (rawGrid.origin.Point.Item is DirectPositionType)
            {
                grid.Origin = (rawGrid.origin.Point.Item as DirectPositionType).Position;
                // The grid's own srsName wins; the origin's SRS is used only as a fallback. A
                // mismatch is recorded in ValidationProblems rather than stopping the parse.
                grid.SrsName = grid.SrsName ?? rawGrid.origin.Point.srsName;

                if (!string.IsNullOrEmpty(rawGrid.origin.Point.srsName) && rawGrid.origin.Point.srsName != grid.SrsName)
                    grid.ValidationProblems.Add("Origin point uses a different SRS than the grid");
            }

            // The array is sized by NumDimensions, while the loop runs over the offset vectors
            // actually listed; each position array is stored without copying its values.
            grid.OffsetVectors = new double[grid.NumDimensions][];
            for (var i = 0; i < rawGrid.offsetVector.Length; i++)
            {
                var vec = rawGrid.offsetVector[i];
                // The first offset vector that names an SRS supplies it when neither the grid nor
                // the origin did; later vectors that differ are only noted as validation problems.
                grid.SrsName = grid.SrsName ?? vec.srsName;
                if (!string.IsNullOrEmpty(vec.srsName) && vec.srsName != grid.SrsName)
                    grid.ValidationProblems.Add("Offset vector uses a different SRS than the grid");

                grid.OffsetVectors[i] = vec.Position;
            }

            return grid;
        }

        #endregion

        #region Parsing of capabilties

        /// <summary>
        /// The capabilities element specifies the axis order of each coverage.
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="item"></param>
        private static void AddGridCoverageFunction(DomainDescription grid, object item)
        {
            // Only a GridFunctionType is used; any other coverage function item leaves the grid
            // unchanged.
            if (item is GridFunctionType)
            {
                var gridFunction = item as GridFunctionType;
                if (!string.IsNullOrWhiteSpace(gridFunction.startPoint))
                {
                    var startValues = gridFunction.startPoint.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // The start point is accepted only when it has one value per dimension;
                    // otherwise StartIndex stays unset.
                    if (startValues.Length == grid.NumDimensions)
                        grid.StartIndex = startValues.Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                }

                // Axis order values are 1-based, which is why callers subtract 1 before indexing;
                // an order such as "2 1" swaps the first two axes, and one with the wrong length
                // is ignored.
                if (gridFunction.sequenceRule?.axisOrder?.Length == grid.NumDimensions)
                    grid.AxisOrder = gridFunction.sequenceRule.axisOrder.Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            }
        }

        /// <summary>
        /// Starts from a copy of the grid's axis labels, so permuting them does not change
        /// Domain.AxisLabels. Envelope axisLabels replace them when present.
        /// </summary>
        private static string[] GetCrsAxes(DomainDescription gridDescription, CoverageDescriptionType rawDescription)
        {
            var crsAxes = (string[])gridDescription.AxisLabels?.Clone();
            EnvelopeType env = rawDescription.boundedBy.Item as EnvelopeType;
            if (env != null)
            {
                if (env.axisLabels != null)
                    crsAxes = env.axisLabels.Split();
            }

            if (gridDescription.AxisOrder != null && crsAxes != null)
            {
                // mockup WCS reports crs order #0->0, #1->1, #2->2 in the envelope and axis order 1->#0, 2->#1, 3->#2
                var axes = (string[])crsAxes.Clone();
                // Writes into crsAxes while reading from the copy. For example, with AxisOrder
                // [2,1] and axes ["Lat","Long"], i=0 takes axes[1]="Long" and i=1 takes
                // axes[0]="Lat".
                for (int i = 0; i < gridDescription.AxisOrder.Length; i++)
                {
                    crsAxes[i] = axes[gridDescription.AxisOrder[i] - 1];
                }
            }

            return crsAxes;
        }

        /// <summary>
        /// It doesn't seem as if there are that many opportunities for this to go wrong, so assume things work.
        /// </summary>
        /// <param name="rawDescription"></param>
        /// <param name="axisOrder"></param>
        /// <returns></returns>
        private static Rect? GetCrsBounds(CoverageDescriptionType rawDescription, int[] axisOrder)
        {
            // Get the bounding box in CRS coordinates
            var env = rawDescription.boundedBy.Item as EnvelopeType;
            if (env == null ||
                env.LowerCorner == null || env.UpperCorner == null)
                return null;

            // Only two-dimensional envelopes give bounds; a missing or unparseable srsDimension,
            // any other dimension count, or an axis order of a different length returns null.
            if (!(int.TryParse(env.srsDimension, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dimensions)))
                return null;
            if (dimensions != 2)
                return null;
            if (axisOrder != null && axisOrder.Length != dimensions)
                return null;

            var lowerCorner = env.LowerCorner;
            var upperCorner = env.UpperCorner;
            // Converts the 1-based axis order to array indices; [2,1] gives xIdx 1 and yIdx 0, so
            // X is read from each corner's second coordinate.
            var xIdx = axisOrder != null ? axisOrder[0] - 1 : 0;
            var yIdx = axisOrder != null ? axisOrder[1] - 1 : 1;

            var bl = new Point(lowerCorner.Position[xIdx], lowerCorner.Position[yIdx]);
            var tr = new Point(upperCorner.Position[xIdx], upperCorner.Position[yIdx]);
            // A Rect built from two points takes the min and max of each coordinate, so corners
            // given in either order give the same rectangle.
            return new Rect(bl, tr);

        }

        /// <summary>
        /// Returns null when there is no description or no usable domain, or when the resolution
        /// cannot be computed; missing bounds or range info do not drop the coverage.
        /// </summary>
        private static WCSCoverage CreateCoverage(CoverageDescriptionType rawDescription)
        {
            if (rawDescription == null) return null;

            var domainDesc = GetDomainDescription(rawDescription.DomainSet);
            if (domainDesc == null) return null;

            // this is a little flawed - grid doesn't reflect coverage function (or one is missing)
            // simple to add a subclass, but not sure how to select the correct subclass at parse.
            domainDesc.AxisOrder = Enumerable.Range(1, domainDesc.NumDimensions).ToArray();
            // A valid grid function replaces the default order set above; for three dimensions
            // that default is [1,2,3].
            if (rawDescription.coverageFunction?.Item != null)
                AddGridCoverageFunction(domainDesc, rawDescription.coverageFunction.Item);

            // Both calls read the AxisOrder settled above, so they must come after
            // AddGridCoverageFunction.
            var crsAxes = GetCrsAxes(domainDesc, rawDescription);
            var crsRect = GetCrsBounds(rawDescription, domainDesc.AxisOrder);

            // Rect.Top is the smaller Y and Bottom the larger, which matches the minX, maxX, minY,
            // maxY order used by the summary overload.
            var crsBounds = crsRect.HasValue ?
                new MapCRSBounds(domainDesc.SrsName, crsRect.Value.Left, crsRect.Value.Right, crsRect.Value.Top, crsRect.Value.Bottom) :
                null;

            // A null resolution means the SRS is unsupported, and the coverage is dropped
            // entirely.
            var resolution = CalcLatLonRes(domainDesc);
            if (resolution == null)
                return null; // can't work with this


            var rangeInfo = GetRangeDescription(rawDescription.rangeType);

            WCSCoverage cov = new WCSCoverage()
            {
                ID = rawDescription.CoverageId,
                Abstract = rawDescription.description?.Value,
                SubtypeHierarchy = GetSubtypeHierarchy(rawDescription.ServiceParameters),
                NativeFormat = rawDescription.ServiceParameters?.nativeFormat,
                Domain = domainDesc,
                Range = rangeInfo,
                CrsAxisLabels = crsAxes,
                CRSBounds = new List<MapCRSBounds>(),
                LatLonResolution = resolution,
                // Supported CRS going to get set later on.
            };
            // With no envelope bounds the CRSBounds list stays empty rather than holding null.
            cov.CRSBounds.AddIfNotNull(crsBounds);

            return cov;
        }

        /// <summary>
        /// Each bounding box is parsed into a min and max corner and normalised for its CRS before
        /// being stored. DataSRS lists one CRS per box in the same order, keeping any duplicates.
        /// </summary>
        private static WCSCoverage CreateCoverage(CoverageSummaryType coverage)
        {
            var crsBoundsList = new List<MapCRSBounds>();
            if (coverage.BoundingBoxes != null)
            {
                foreach (var bbox in coverage.BoundingBoxes)
                {
                    var lower = CommonUtils.CoordStringToValues(bbox.LowerCorner);
                    double minX = lower.Item1;
                    double minY = lower.Item2;
                    var upper = CommonUtils.CoordStringToValues(bbox.UpperCorner);
                    double maxX = upper.Item1;
                    double maxY = upper.Item2;
                    CommonUtils.NormalizeBoundsForCRS(bbox.crs, ref minX, ref minY, ref maxX, ref maxY);
                    crsBoundsList.Add(new MapCRSBounds(bbox.crs, minX, maxX, minY, maxY));
                }
            }

            // With no WGS84 box, the bounds default to LatLonBounds.All; when there are several,
            // only the first is used.
            var geoBounds = LatLonBounds.All;
            if (coverage.WGS84BoundingBox != null && coverage.WGS84BoundingBox.Length != 0)
            {
                var lower = CommonUtils.CoordStringToValues(coverage.WGS84BoundingBox[0].LowerCorner);
                var upper = CommonUtils.CoordStringToValues(coverage.WGS84BoundingBox[0].UpperCorner);
                // The corners are passed as lower X, upper X, upper Y, lower Y.
                geoBounds = new LatLonBounds(lower.Item1, upper.Item1, upper.Item2, lower.Item2);
            }

            WCSCoverage cov = new WCSCoverage()
            {
                ID = coverage.CoverageId,
                Abstract = (coverage.Abstract?.Select(s => s.Value)).StringsToLines(),
                SubtypeHierarchy = GetSubtypeHierarchy(coverage),
                GeoBounds = geoBounds,
                DataSRS = crsBoundsList.Select(c => c.CRS).ToList(),
                CRSBounds = crsBoundsList,
            };

            return cov;
        }

        /// <summary>
        /// Collects the holder's own subtype first, then each parent's subtype, nearest first,
        /// until a level has no parent; levels without a subtype name are skipped.
        /// </summary>
        private static string[] GetSubtypeHierarchy(object coverageSubtypeHolder)
        {
            List<string> foundSubtypes = new List<string>();
            string rawType = GetCoverageSubtype(coverageSubtypeHolder);
            if (rawType != null)
                foundSubtypes.Add(rawType);

            for (var tree = GetCoverageSubtypeParent(coverageSubtypeHolder); tree != null; tree = GetCoverageSubtypeParent(tree))
            {
                rawType = GetCoverageSubtype(tree);
                if (rawType != null)
                    foundSubtypes.Add(rawType);
            }

            return foundSubtypes.ToArray();
        }

        /// <summary>
        /// Reflection lets one method read a public CoverageSubtype field from any holder type; a
        /// missing field or a value that is not an XmlQualifiedName gives null. Only the local name
        /// is kept, and the namespace is dropped.
        /// </summary>
        private static string GetCoverageSubtype(object coverageSubtypeHolder)
        {
            var field = coverageSubtypeHolder.GetType().GetField("CoverageSubtype");
            if (field == null)
                return null;

            if (!(field.GetValue(coverageSubtypeHolder) is XmlQualifiedName rawType))
                return null;

            return rawType.Name;
        }

        /// <summary>
        /// Returns null when the type has no CoverageSubtypeParent field or the field is null,
        /// which ends the loop in GetSubtypeHierarchy.
        /// </summary>
        private static CoverageSubtypeParentType GetCoverageSubtypeParent(object coverageSubtypeHolder)
        {
            var field = coverageSubtypeHolder.GetType().GetField("CoverageSubtypeParent");
            if (field == null)
                return null;

            var coverageSubtype = field.GetValue(coverageSubtypeHolder) as CoverageSubtypeParentType;
            return coverageSubtype;
        }

        /// <summary>
        /// Every nested contact part is reached through null-conditional access, so a missing
        /// ServiceContact, ContactInfo or Address leaves those fields null; the provider itself
        /// must not be null.
        /// </summary>
        private static GeodeWPF.Model.ContactInfo GetContactInfo(ServiceProvider sp)
        {
            return new GeodeWPF.Model.ContactInfo()
            {
                PersonName = sp.ProviderName,
                Address = (sp.ServiceContact?.ContactInfo?.Address?.DeliveryPoint).StringsToLines(),
                City = sp.ServiceContact?.ContactInfo?.Address?.City,
                StateOrProvince = sp.ServiceContact?.ContactInfo?.Address?.AdministrativeArea,
                Country = sp.ServiceContact?.ContactInfo?.Address?.Country,
                PostalCode = sp.ServiceContact?.ContactInfo?.Address?.PostalCode,
                Email = (sp.ServiceContact?.ContactInfo?.Address?.ElectronicMailAddress).StringsToLines(),
            };
        }

        /// <summary>
        /// Unsupported SRSs are logged and give null, so the coverage is dropped.
        /// </summary>
        private static Vector? CalcLatLonRes(DomainDescription domainDesc)
        {
            if (!CoordConverter.IsSupportedCRS(domainDesc.SrsName))
            {
                GLog.LogWarning("SRS {0} is not supported so this layer will not appear.", domainDesc.SrsName);
                return null;
            }

            // Calculate resolution.
            Vector[] vects = new Vector[domainDesc.OffsetVectors.Length];
            // Each offset vector contributes the components named by the first two entries of the
            // axis order; with order [1,2] these are d[0] and d[1].
            for (int i = 0; i < domainDesc.OffsetVectors.Length; i++)
            {
                double[] d = domainDesc.OffsetVectors[i];
                vects[i] = new Vector(d[domainDesc.AxisOrder[0] - 1], d[domainDesc.AxisOrder[1] - 1]);
            }
            // The vectors are summed to give one diagonal cell step; Aggregate without a seed
            // throws when there are no offset vectors. For example, (30,0) and (0,-30) sum to
            // (30,-30).
            Vector p = vects.Aggregate((v1, v2) => v1 + v2);

            Point[] points = new Point[2];
            // The second point is one summed cell step away from the origin.
            points[0] = new Point(domainDesc.Origin[domainDesc.AxisOrder[0] - 1], domainDesc.Origin[domainDesc.AxisOrder[1] - 1]);
            points[1] = new Point(points[0].X + p.X, points[0].Y + p.Y);

            // Both points are converted to EPSG:4326, and the absolute differences of their
            // coordinates give the size of one cell in that CRS.
            var latLonConv = CoordConverter.Create(domainDesc.SrsName, "EPSG:4326", false);
            points[0] = latLonConv.Transform(points[0]);
            points[1] = latLonConv.Transform(points[1]);

            p.X = Math.Abs(points[1].X - points[0].X);
            p.Y = Math.Abs(points[1].Y - points[0].Y);

            return p;

        }
        #endregion
        #region common, copied from 1.0.0


        /// <summary>
        /// DCP entries hold parallel arrays: ItemsElementName names each entry's method and Items
        /// holds its link. The first DCP listing opType is chosen, and the href at the matching
        /// index is returned, or null if none matches.
        /// </summary>
        private static string GetEncodedUrl(ItemsChoiceType22 opType, Operation opData)
        {
            if (opData == null)
                return null;
            if (opData.DCP == null)
                return null;
            var HTTP = opData.DCP.Where(dcp => dcp.Item.ItemsElementName.Contains(opType)).Select(dcp => dcp.Item).FirstOrDefault();
            if (HTTP == null)
                return null;
            for (int i = 0; i < HTTP.ItemsElementName.Length; i++)
            {
                if (HTTP.ItemsElementName[i] == opType)
                    return HTTP.Items[i].href;
            }
            return null;
        }

        /// <summary>
        /// Splits on whitespace and parses each token under the invariant culture; "0 0" gives [0,
        /// 0] and "10 20 5" gives a three-element array.
        /// </summary>
        private static double[] ParseGridCoordinates(string coords)
        {
            var elem_str = coords.Split();
            var double_values = new double[elem_str.Length];
            for (int i = 0; i < elem_str.Length; i++)
            {
                double_values[i] = double.Parse(elem_str[i], CultureInfo.InvariantCulture);
            }

            return double_values;
        }
        #endregion
    }
}
