/*
 * Turns WCS 1.1.x server responses (Capabilities, CoverageDescriptions and ExceptionReport XML)
 * into the application's model objects, and builds GetCoverage request URIs. A caller first checks
 * the reader's position with an Is…Element method and then calls the matching Read… method, which
 * deserializes the whole element with XmlSerializer into the 1.1.3 schema classes. The Read…
 * methods then map those classes onto WCSServerCapabilities and WCSCoverage objects through the
 * static helpers, which derive bounds, grid domains and resolutions. PrepareReader remaps older
 * namespace URIs, so it only has an effect if it runs before deserialization starts. The class
 * keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WCS.XML_1_1_3;
using GeodeWPF.WebUtils;
using ValueType = GeodeWPF.WCS.XML_1_1_3.ValueType;


namespace GeodeWPF.WCS.XML
{
	internal class XmlParseUtils_1_1_3 : IParseUtils
	{
		#region IParseUtils

		public bool IsExceptionReport(XmlReader xreader)
		{
			return (xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "ExceptionReport");
		}

		/// <summary>
		/// Consumes the ExceptionReport element and builds one message: the context, a colon only
		/// when there is at least one exception, then one line per exception. For example, context
		/// "GetCapabilities" with code InvalidParameterValue, locator version and text "bad" gives
		/// "GetCapabilities:" followed by a newline and "(InvalidParameterValue at version) bad".
		/// Several text entries for one exception are joined with newlines.
		/// </summary>
		public string ReadExceptionReport(XmlReader xreader, string context)
		{
			var serializer = new XmlSerializer(typeof(ExceptionReport));
			var exReport = (ExceptionReport) serializer.Deserialize(xreader);
			var sb = new StringBuilder(context);
			if (exReport.Exception.Length > 0)
				sb.Append(":");
			foreach (var ex in exReport.Exception)
			{
				sb.Append(Environment.NewLine);
				if (ex.ExceptionText != null)
				{
					string exText = string.Join(Environment.NewLine, ex.ExceptionText);
					sb.Append("(" + ex.exceptionCode + " at " + ex.locator + ") " + exText);
				}
				else
				{
					sb.Append(ex.exceptionCode + " at " + ex.locator);
				}
			}
			return sb.ToString();
		}

		public bool IsCapabilitiesElement(XmlReader xreader)
		{
			return (xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "Capabilities");
		}

		/// <summary>
		/// Single throws when DescribeCoverage or GetCoverage is missing or listed twice, so such a
		/// document fails the whole read. The format, GridBaseCRS and InterpolationType parameters
		/// are optional, but a duplicate of any of them makes SingleOrDefault throw. Scaling is set
		/// to true for every 1.1 server.
		/// </summary>
		public WCSServerCapabilities ReadServerCapabilities(XmlReader xreader, CancellationToken cancelToken)
		{
			if (!IsCapabilitiesElement(xreader))
				throw new ArgumentException("Reader must be positioned on the Capabilities element.");

			var serializer = new XmlSerializer(typeof(Capabilities));
			var capabilities = (Capabilities) serializer.Deserialize(xreader);

			//
			// Process data from the Capabilities element
			//
			var result = new WCSServerCapabilities
			{
				Title = CommonUtils.StringsToLines(capabilities.ServiceIdentification.Title?.Select(s => s.Value)),
				Abstract = CommonUtils.StringsToLines(capabilities.ServiceIdentification.Abstract?.Select(s => s.Value)),
				ProtocolVersion = new MMRVersion(capabilities.version),
				Scaling = true
			};
			// Keywords from all Keywords groups are flattened into one list.
			if(capabilities.ServiceIdentification.Keywords != null)
				result.Keywords.AddRange(capabilities.ServiceIdentification.Keywords
					.SelectMany(kw => kw.Keyword.Select(w => w.Value)));

			//
			// Process data from the Operations section
			//
			var describeCoverageOp = capabilities.OperationsMetadata.Operation
				.Single(o => o.name == "DescribeCoverage");
			// A null URL results when the operation has no DCP entry offering HTTP Get.
			result.DescribeCoverageUrl = GetEncodedUrl(ItemsChoiceType11.Get, describeCoverageOp);
			var getCoverageOp = capabilities.OperationsMetadata.Operation
				.Single(o => o.name == "GetCoverage");
			var formatParam = getCoverageOp.Parameter.SingleOrDefault(o => o.name == "format");
			if(formatParam != null)
				result.GlobalOutputFormats.AddRange(
					formatParam.Values.Select(v => v.Value));
			var crsParam = getCoverageOp.Parameter.SingleOrDefault(o => o.name == "GridBaseCRS");
			if(crsParam != null)
				result.GlobalSRS = crsParam.Values.Select(v => v.Value).ToList();
			var interpParam = getCoverageOp.Parameter.SingleOrDefault(o => o.name == "InterpolationType");
			// A missing InterpolationType parameter gives an empty list, so callers never see null
			// here.
			result.SupportedInterpolation = interpParam?.Values.Select(v => v.Value).ToList()
				?? new List<string>();
			result.GetCoverageUrl = GetEncodedUrl(ItemsChoiceType11.Get, getCoverageOp);

			//
			// Process data from the Contents section
			//
			if (capabilities.Contents != null)
			foreach (var item in capabilities.Contents.CoverageSummary)
			{
				var cov = CreateCoverage(item);
				if(cov != null)
					result.DataSets.Add(cov);

				// Cancellation is checked only between coverage summaries, after the whole
				// document has already been deserialized; a cancel discards the partly filled
				// result by throwing.
				cancelToken.ThrowIfCancellationRequested();
			}

			return result;
		}

		public bool IsCoverageDescriptionsElement(XmlReader xreader)
		{
			return (xreader.NodeType == XmlNodeType.Element && xreader.LocalName == "CoverageDescriptions");
		}

		/// <summary>
		/// Coverages whose grid domain cannot be derived come back as null and are left out, so the
		/// result can hold fewer items than the response describes.
		/// </summary>
		public ICollection<WCSCoverage> ReadCoverageDescriptions(XmlReader xreader, CancellationToken cancelToken)
		{
			if (!IsCoverageDescriptionsElement(xreader))
				throw new ArgumentException(
					"Reader must be positioned on the CoverageDescriptions element.",
					nameof(xreader));

			var serializer = new XmlSerializer(typeof(CoverageDescriptions));
			var covDesc = (CoverageDescriptions) serializer.Deserialize(xreader);

			var result = new List<WCSCoverage>();
			foreach (var item in covDesc.CoverageDescription)
			{
				var cov = CreateCoverage(item);
				if(cov != null)
					result.Add(cov);
			}

			return result;
		}

		/// <summary>
		/// Keeps any query parameters already on the server URL and overwrites the WCS keys set
		/// here. Numbers are formatted with the invariant culture so that decimal separators stay
		/// as dots whatever the user's locale.
		/// </summary>
		public Uri CreateGetCoverageUri(
			Uri server,
			MMRVersion wcsVersion,
			WCSMapLayer layer,
			Rect bounds,
			string format,
			System.Drawing.Size? size,
			string interpolation)
		{
			var builder = new UriBuilder(server);
			var query = System.Web.HttpUtility.ParseQueryString(builder.Query);

			query["SERVICE"] = "WCS";
			query["REQUEST"] = "GetCoverage";
			query["VERSION"] = wcsVersion.ToString();
			query["IDENTIFIER"] = layer.Identifier;

			// The box is written as left, top, right, bottom, then the layer's CRS.
			query["BOUNDINGBOX"] = string.Format(CultureInfo.InvariantCulture,
				"{0},{1},{2},{3},{4}",
				bounds.Left, bounds.Top, bounds.Right, bounds.Bottom, layer.CRS);
			// Without a size no grid parameters are sent, and the output grid is left to the
			// server.
			if (size != null)
			{
				query["GridBaseCRS"] = layer.CRS;
				query["GridType"] = "urn:ogc:def:method:WCS:1.1:2dGridIn2dCrs";
				// Offsets are the extent per output cell: bounds from 0 to 10 with a width of 20
				// give dx = 0.5.
				var dx = (bounds.Right - bounds.Left) / size.Value.Width;
				var dy = (bounds.Bottom - bounds.Top) / size.Value.Height;
				query["GridOffsets"] = string.Format(CultureInfo.InvariantCulture, "{0},{1}", dx, dy);
			}

			query["FORMAT"] = format;
			builder.Query = query.ToQueryString();

			return builder.Uri;
		}

		/// <summary>
		/// For versions below 1.1.3, both the unversioned OWS and WCS namespace URIs and the ones
		/// ending in the version's string form are mapped onto the 1.1 URIs that the 1.1.3
		/// serializer classes expect.
		/// </summary>
		public void PrepareReader(NamespaceMapXmlTextReader reader, MMRVersion version)
		{
			if (version < new MMRVersion(1, 1, 3))
			{
				// GeoServer 2.2 inconsistently uses both of OWS namespaces, seee issue #4.
				reader.UriMap.Add(
					"http://www.opengis.net/ows",
					"http://www.opengis.net/ows/1.1");
				reader.UriMap.Add(
					"http://www.opengis.net/ows/" + version,
					"http://www.opengis.net/ows/1.1");
				reader.UriMap.Add(
					"http://www.opengis.net/wcs",
					"http://www.opengis.net/wcs/1.1");
				reader.UriMap.Add(
					"http://www.opengis.net/wcs/" + version,
					"http://www.opengis.net/wcs/1.1");
			}
		}

		#endregion

		#region Helper methods

		/// <summary>
		/// Takes the first DCP entry whose item list contains the requested method, then returns
		/// the href of the first item of that method in it. Null results when the operation, its
		/// DCP list or a matching entry is missing.
		/// </summary>
		private static string GetEncodedUrl(ItemsChoiceType11 opType, Operation opData)
		{
			if (opData == null) return null;
			if (opData.DCP == null) return null;

			var httpMethods = opData.DCP
				.Where(dcp => dcp.Item.ItemsElementName.Contains(opType))
				.Select(dcp => dcp.Item);
			var bestAlternative = httpMethods.FirstOrDefault();
			if (bestAlternative == null) return null;

			for (var i = 0; i < bestAlternative.ItemsElementName.Length; i++)
				if (bestAlternative.ItemsElementName[i] == opType)
					return bestAlternative.Items[i].href;
			return null;
		}

		/// <summary>
		/// Every listed bounding box is normalized for its CRS and kept; DataSRS lists their CRSs
		/// in the same order. Only the first WGS84 box is used, and LatLonBounds.All is the default
		/// when none is given.
		/// </summary>
		private static WCSCoverage CreateCoverage(CoverageSummaryType rawCoverage)
		{
			if (rawCoverage == null) return null;

			var bounds = new List<MapCRSBounds>();
			if(rawCoverage.BoundingBoxes != null)
				foreach(var bb in rawCoverage.BoundingBoxes)
					bounds.Add(GetMapCRSBounds(bb));

			var llBB = LatLonBounds.All;
			if ((rawCoverage.WGS84BoundingBox?.Length ?? 0) > 0)
			{
				var (minx, miny) = CommonUtils.CoordStringToValues(rawCoverage.WGS84BoundingBox[0].LowerCorner);
				var (maxx, maxy) = CommonUtils.CoordStringToValues(rawCoverage.WGS84BoundingBox[0].UpperCorner);
				// Corners are passed as min x, max x, max y, min y.
				llBB = new LatLonBounds(minx, maxx, maxy, miny);
			}

			return new WCSCoverage
			{
				ID = rawCoverage.Identifier,
				Abstract = CommonUtils.StringsToLines(rawCoverage.Abstract?.Select(s => s.Value)),
				GeoBounds = llBB,
				DataSRS = bounds.Select(c => c.CRS).ToList(),
				CRSBounds = bounds,
				DataOutputFormats = rawCoverage.SupportedFormat
			};
		}

		/// <summary>
		/// Parses both corners, then lets CommonUtils adjust the four values in place for the box's
		/// CRS before the bounds are built.
		/// </summary>
		private static MapCRSBounds GetMapCRSBounds(BoundingBoxType bb)
		{
			var (minx, miny) = CommonUtils.CoordStringToValues(bb.LowerCorner);
			var (maxx, maxy) = CommonUtils.CoordStringToValues(bb.UpperCorner);

			CommonUtils.NormalizeBoundsForCRS(bb.crs,
				ref minx, ref miny, ref maxx, ref maxy);
			return new MapCRSBounds(bb.crs, minx, maxx, miny, maxy);
		}

		/// <summary>
		/// Returns null when no grid domain can be derived, which drops the coverage from
		/// ReadCoverageDescriptions. NativeFormat is the first supported format, or null when the
		/// list is absent.
		/// </summary>
		private static WCSCoverage CreateCoverage(CoverageDescriptionType rawDescription)
		{
			if (rawDescription == null) return null;

			DomainDescription domain = GetDomainDescription(rawDescription.Domain);
			if (domain == null)
				return null;	// This has been seen with GeoServer WCS coverage group layers, and can not be supported.

			var bounds = new List<MapCRSBounds>();
			foreach(var bb in rawDescription.Domain.SpatialDomain.BoundingBoxes)
				bounds.Add(GetMapCRSBounds(bb));

			var llBB = LatLonBounds.All;
			if ((rawDescription.Domain.SpatialDomain.WGS84BoundingBoxes?.Length ?? 0) > 0)
			{
				WGS84BoundingBoxType bb = rawDescription.Domain.SpatialDomain.WGS84BoundingBoxes[0];
				var (minx, miny) = CommonUtils.CoordStringToValues(bb.LowerCorner);
				var (maxx, maxy) = CommonUtils.CoordStringToValues(bb.UpperCorner);
				llBB = new LatLonBounds(minx, maxx, maxy, miny);
			}

			// The resolution depends on both the geographic box and the grid limits, so it is
			// computed after both are known.
			var latLonResolution = CalcLatLonRes(llBB, domain);

			return new WCSCoverage
			{
				ID = rawDescription.Identifier,
				NativeFormat = rawDescription.SupportedFormat?[0],
				Domain = domain,
				SubtypeHierarchy = new[] { rawDescription.Domain.SpatialDomain.GridCRS.GridType },
				LatLonResolution = latLonResolution,
				GeoBounds = llBB,
				DataSRS = bounds.Select(c => c.CRS).ToList(),
				CRSBounds = bounds
			};
		}

		/// <summary>
		/// Cell counts per axis are high minus low limit, and the resolution is the geographic
		/// extent divided by that count. For example, West -10 and East 10 with x limits 0 and 40
		/// give 20 / 40 = 0.5 degrees per cell. A count of zero gives infinity, because this is
		/// double division.
		/// </summary>
		private static Vector? CalcLatLonRes(LatLonBounds llBounds, DomainDescription domain)
		{
			// Without grid limits the resolution is unknown.
			if (domain.HighLimits == null || domain.LowLimits == null)
				return null;
			// this formula is prone to round-off errors for WCS 1.0, where
			//		LatLonBounds.West is -180 and LatLonBounds.East is a huge
			//		number slightly less than 360.  If they are recalculated
			//		individually in CommonUtils.CalcLatLonBounds, then
			//		LatLonBounds.East may end up too big, giving recalculated
			//		LatLonBounds the wrong width and hence the wrong resolution
			//		calculated here.  This is corrected for WCS 1.0 in
			//		CommonUtils.CalcLatLonBounds.
			var domArr = domain.HighLimits.Zip<double, double, double>(domain.LowLimits,
				(h, l) => h - l).ToArray();
			double width = Math.Abs(llBounds.East - llBounds.West);
			double height = Math.Abs(llBounds.North - llBounds.South);
			var xRes = width / domArr[0];
			var yRes = height / domArr[1];
			var latLonResolution = new Vector(xRes, yRes);
			return latLonResolution;
		}

		/// <summary>
		/// Returns null when there is no spatial domain or GridCRS. Origin and offsets are parsed
		/// as whitespace-separated invariant-culture numbers. More than two offset values throws
		/// NotSupportedException, which ends the whole ReadCoverageDescriptions call rather than
		/// skipping one coverage.
		/// </summary>
		private static DomainDescription GetDomainDescription(CoverageDomainType rawDomain)
		{
			var rawSpatial = rawDomain.SpatialDomain;
			if (rawSpatial == null) return null;
			if (rawSpatial.GridCRS == null) return null;
			var domain = new DomainDescription
			{
				NumDimensions = 2, SrsName = rawSpatial.GridCRS.GridBaseCRS,
				Origin = rawSpatial.GridCRS.GridOrigin.Split((char[])null,
					StringSplitOptions.RemoveEmptyEntries)
					.Select(str => double.Parse(str, CultureInfo.InvariantCulture)).ToArray()
			};
			var offsets = rawSpatial.GridCRS.GridOffsets.Split((char[])null,
				StringSplitOptions.RemoveEmptyEntries)
				.Select(str => double.Parse(str, CultureInfo.InvariantCulture)).ToArray();
			if (offsets.Length > 2)
				throw new NotSupportedException("The server uses grid offsets that are not supported in 1.1 protocol." +
					"  You will not be able to download maps from this server." +
					"  Please try re-adding the server using a different protocol version if possible.");
			// The offsets are stored as a single vector holding one step per axis.
			domain.OffsetVectors = new[] { offsets };

			// The GridCRS.BoundingBox is supposed to give info about the underlying image,
			// not the actual requested data set.  The GeoServer wcs3593 data set has a bounding
			// that is 4 times too big and it is the derived BoundingBox which is more accurate.
			// However, if the lower left corner is not (0,0), then we are getting a grid that
			// exactly matches the data set and we should derived the high and low limits 
			// accordingly.
			BoundingBoxType bbImage = rawSpatial.BoundingBoxes.SingleOrDefault(
				bb => bb.crs == "urn:ogc:def:crs:OGC::imageCRS");
			// An imageCRS box already gives pixel limits, so they are used directly after
			// normalization.
			if (bbImage != null)
			{
				var imageBBounds = GetMapCRSBounds(bbImage);
				domain.LowLimits = new[] {imageBBounds.MinX, imageBBounds.MinY};
				domain.HighLimits = new[] {imageBBounds.MaxX, imageBBounds.MaxY};
			}
			else
			{
				// With no imageCRS box, the box in the grid's base CRS is used; if there is none,
				// the limits stay null and CalcLatLonRes returns null.
				BoundingBoxType bb = rawSpatial.BoundingBoxes.SingleOrDefault(bb1 => bb1.crs == domain.SrsName);
				if (bb != null)
				{
					var (minx, miny) = CommonUtils.CoordStringToValues(bb.LowerCorner);
					var (maxx, maxy) = CommonUtils.CoordStringToValues(bb.UpperCorner);
					var width = maxx - minx;
					var height = maxy - miny;
					// The number of cells is the extent divided by the step, e.g. a width of 10
					// with an offset of 0.5 gives an x size of 20.
					// The steps are signed, and the usual north-up grid steps down in y, so the
					// sizes take their magnitude.
					var xsize = Math.Abs(width / offsets[0]);
					var ysize = Math.Abs(height / offsets[1]);
					// Limits derived this way count cells from zero.
					domain.LowLimits = new double[] { 0, 0 };
					domain.HighLimits = new[] { xsize, ysize };
					// CalcLatLonRes divides the width by HighLimits[0]. For a CRS whose axis order
					// is not x,y, the first computed count belongs to y, so the two counts are
					// swapped to put the x count first.
					if(!CommonUtils.CRSIsXY(domain.SrsName))
					{
						// Y come first
						var tmp = domain.HighLimits[0];
						domain.HighLimits[0] = domain.HighLimits[1];
						domain.HighLimits[1] = tmp;
					}
				}
			}
			return domain;
		}

		#endregion
	}
}
