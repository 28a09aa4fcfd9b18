/*
 * Holds one WCS coverage as a map layer: a WCSCoverage, the CRS chosen for it, and a
 * MapCoverageInfo built from the coverage's bounds. A layer is built from a title and identifier,
 * from a coverage description fetched from a server, or from persisted key/value parameters.
 * GetPersistentParameters writes back the same keys that the persisted constructor reads.
 * Server-wide facts such as scaling support, interpolations, the GetCoverage address and favorites
 * come from the IWCSMapLayerOwner, and each falls back to a default or null when there is no
 * owner. UpdateProperties swaps in a new coverage and recomputes the state derived from it.
 */
using GeodeWPF.Model;
using GeodeWPF.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace GeodeWPF.WCS
{
	[Serializable]
	public class WCSMapLayer : WCSMapContainer
	{
		/* Persisted properties */
		private const string NAME_KEY = "WCSIdentifier";
		private const string COVDESCRIPTION_KEY = "WCSDescription";
		private const string SUBTYPES_KEY = "WCSSubTypes";
		private const string CRS_KEY = "CRS";
		private const string RESOLUTIONX_KEY = "ResolutionX";
		private const string RESOLUTIONY_KEY = "ResolutionY";
		private const string LATLONBOUNDS_KEY = "LatLonBounds";
		private const string CRSBOUNDS_KEY = "CRSBounds";
		private const string CRSAXISLABELS_KEY = "CRSAxisLabels";
		private const string DOMAIN_DIMENSIONS_KEY = "DomainDimensions";
		private const string DOMAIN_LOW_LIMITS_KEY = "DomainLowLimits";
		private const string DOMAIN_HIGH_LIMITS_KEY = "DomainHighLimits";
		private const string DOMAIN_ORIGIN_KEY = "DomainOrigin";
		private const string DOMAIN_AXISORDER_KEY = "DomainAxisOrder";
		private const string DOMAIN_STARTINDEX_KEY = "DomainStartIndex";
		private const string DOMAIN_AXISLABELS_KEY = "DomainAxisLabels";
		private const string BLANKVALUE_KEY = "RangeBlankValue";

		/// <summary>
		/// The zoom limits are 0 for both ends when the owner cannot scale, -8 as the minimum when
		/// it can scale and a fixed resolution is known, and 3 as the maximum when it can scale and
		/// offers at least one interpolation.
		/// </summary>
		private const double FIXED_RESOLUTION_ZOOM_LEVEL = 0d;
		private const double MIN_SCALE_ZOOM_LEVEL = -8d;
		private const double MAX_INTERPOLATION_ZOOM_LEVEL = 3d;

		private WCSCoverage coverage;
		private string crs;
		/// <summary>
		/// Starts as Complete, so GeoBounds reports its bounds until a coverage is applied; the
		/// title/identifier constructor never replaces it.
		/// </summary>
		private MapCoverageInfo coverageInfo = MapCoverageInfo.Complete;

		private readonly IWCSMapLayerOwner owner;

		public WCSMapLayer(string title, string identifier, IWCSMapLayerOwner owner) : base(title)
		{
			this.owner = owner;
			coverage = new WCSCoverage() { ID = identifier, Title = title };
		}

		/// <summary>
		/// The base title falls back from Title to Abstract to ID, taking the first one that is not
		/// null.
		/// </summary>
		public WCSMapLayer(WCSCoverage coverage, IWCSMapLayerOwner owner) : base(coverage.Title ?? coverage.Abstract ?? coverage.ID)
		{
			this.owner = owner;
			UpdateProperties(coverage);
		}

		public WCSMapLayer(PersistentMapContainer pmc, IWCSMapLayerOwner owner) : base(pmc)
		{
			this.owner = owner;
			coverage = new WCSCoverage()
			{
				ID = pmc.GetParameterValue(NAME_KEY, string.Empty),
				Title = pmc.GetParameterValue(COVDESCRIPTION_KEY, string.Empty)
			};
			// Stays null when no CRS was stored; DataSRS below then becomes a one-element list
			// holding that null.
			crs = pmc.GetParameterValue(CRS_KEY, (string)null);

			var resx = pmc.GetParameterValue(RESOLUTIONX_KEY, double.NaN);
			var resy = pmc.GetParameterValue(RESOLUTIONY_KEY, double.NaN);

			// Both axes must be stored; if either is missing, FixedResolution is null and
			// MinRecommendedZoomLevel stays at 0.
			if (double.IsNaN(resx) || double.IsNaN(resy))
			{
				coverage.LatLonResolution = null;
			}
			else
			{
				coverage.LatLonResolution = new Vector(resx, resy);
			}
			coverage.GeoBounds = pmc.GetLatLonBounds(LATLONBOUNDS_KEY);
			coverage.CRSBounds.AddIfNotNull(pmc.GetCRSBounds(CRSBOUNDS_KEY));

			coverage.DataSRS = new List<string>() { crs };
			coverageInfo = new MapCoverageInfo(coverage.GeoBounds, coverage.DataSRS, coverage.CRSBounds);

			int domDim;
			// The domain is rebuilt only when its dimension count was persisted, because
			// GetPersistentParameters writes that key only for a non-null Domain.
			if (pmc.TryGetParameterValue(DOMAIN_DIMENSIONS_KEY, out domDim))
			{
				coverage.Domain = new DomainDescription();
				coverage.Domain.NumDimensions = domDim;
				coverage.Domain.LowLimits = pmc.GetDoubleArray(DOMAIN_LOW_LIMITS_KEY);
				coverage.Domain.HighLimits = pmc.GetDoubleArray(DOMAIN_HIGH_LIMITS_KEY);
				coverage.Domain.Origin = pmc.GetDoubleArray(DOMAIN_ORIGIN_KEY);
				coverage.Domain.AxisOrder = pmc.GetIntArray(DOMAIN_AXISORDER_KEY);
				coverage.Domain.StartIndex = pmc.GetIntArray(DOMAIN_STARTINDEX_KEY);
				coverage.Domain.AxisLabels = pmc.GetWordArray(DOMAIN_AXISLABELS_KEY);
			}

			// Range is always created, with NaN when no blank value was stored, so the next save
			// writes RangeBlankValue.
			var blankVal = pmc.GetParameterValue(BLANKVALUE_KEY, double.NaN);
			coverage.Range = new RangeDescription()
			{
				BlankValue = blankVal
			};

			coverage.CrsAxisLabels = pmc.GetWordArray(CRSAXISLABELS_KEY);
		}

		/// <summary>
		/// Walks up the Parent chain to the nearest SERVER container and returns null if none is
		/// found.
		/// </summary>
		public MapContainer GetServer() {
			MapContainer c = Parent;
			while (c != null && c.ContainerType != MapContainerType.SERVER) c = c.Parent;
			return c;
		}

		protected override ICollection<PersistentMapParam> GetPersistentParameters()
		{
			var paremeters = new List<PersistentMapParam>();
			paremeters.AddParam(NAME_KEY, coverage.ID);
			paremeters.AddParam(COVDESCRIPTION_KEY, coverage.Title ?? coverage.Abstract);
			paremeters.AddParam(CRS_KEY, crs);
			// Numbers are written with the invariant culture so they read back the same under any
			// locale; the ?. gives null when no resolution is set.
			paremeters.AddOptionalParam(RESOLUTIONX_KEY, coverage.LatLonResolution?.X.ToString(CultureInfo.InvariantCulture));
			paremeters.AddOptionalParam(RESOLUTIONY_KEY, coverage.LatLonResolution?.Y.ToString(CultureInfo.InvariantCulture));
			paremeters.AddOptionalParam(LATLONBOUNDS_KEY, coverage.GeoBounds?.ToString(CultureInfo.InvariantCulture));
			// Only the bounds whose CRS matches the chosen crs are saved; SingleOrDefault throws
			// if more than one entry matches.
			var cr = coverage?.CRSBounds?.SingleOrDefault(b => b?.CRS == crs);
			paremeters.AddOptionalParam(CRSBOUNDS_KEY, cr?.ToString(CultureInfo.InvariantCulture));
			if (coverage.Domain != null)
			{
				paremeters.AddParam(DOMAIN_DIMENSIONS_KEY, coverage.Domain.NumDimensions.ToString(CultureInfo.InvariantCulture));
				paremeters.AddOptionalParam(DOMAIN_LOW_LIMITS_KEY, ArrayUtils.ToString(CultureInfo.InvariantCulture, coverage.Domain.LowLimits));
				paremeters.AddOptionalParam(DOMAIN_HIGH_LIMITS_KEY, ArrayUtils.ToString(CultureInfo.InvariantCulture, coverage.Domain.HighLimits));
				paremeters.AddOptionalParam(DOMAIN_ORIGIN_KEY, ArrayUtils.ToString(CultureInfo.InvariantCulture, coverage.Domain.Origin));
				paremeters.AddOptionalParam(DOMAIN_AXISORDER_KEY, ArrayUtils.ToString(CultureInfo.InvariantCulture, coverage.Domain.AxisOrder));
				paremeters.AddOptionalParam(DOMAIN_STARTINDEX_KEY, ArrayUtils.ToString(CultureInfo.InvariantCulture, coverage.Domain.StartIndex));
				if (coverage.Domain.AxisLabels != null)
				{
					// Labels are joined with single spaces and read back with GetWordArray.
					paremeters.AddParam(DOMAIN_AXISLABELS_KEY, string.Join(" ", coverage.Domain.AxisLabels));
				}
			}
			if (coverage.Range != null)
			{
				paremeters.AddParam(BLANKVALUE_KEY, coverage.Range.BlankValue.ToString(CultureInfo.InvariantCulture));
			}


			if (coverage.CrsAxisLabels != null)
			{
				paremeters.AddParam(CRSAXISLABELS_KEY, string.Join(" ", coverage.CrsAxisLabels));
			}
			return paremeters;
		}

		public WCSCoverage Coverage => coverage;

		public string Identifier => coverage.ID;

		public override MapContainerType ContainerType => MapContainerType.MAP_LAYER;

		public override MapDataType DataType {
			get {
				// The persisted constructor uses an empty string when no identifier was stored,
				// which gives NONE here.
				if (!string.IsNullOrEmpty(Identifier))
				{
					return MapDataType.DEM;
				}
				return MapDataType.NONE;
			}
		}

		public MapCoverageInfo MapCoverage => coverageInfo;

		public override LatLonBounds GeoBounds => coverageInfo?.Bounds;

		public override string ProtocolVersion
		{
			get {
				return Parent?.ProtocolVersion ?? base.ProtocolVersion;
			}
		}

		public override ICollection<string> OutputFormats
		{
			get {
				// The coverage's own formats take precedence, then the parent's, then the base
				// default.
				return coverage.DataOutputFormats ?? Parent?.OutputFormats ?? base.OutputFormats;
			}
		}

		public override RemoteServerInfo RemoteServerInfo => owner?.RemoteServerInfo;

		public Uri GetCoverageUrl => owner?.ProcessedGetCoverageUrl;

		public MMRVersion WCSVersion => owner?.WCSVersion;

		public override string CRS => crs;

		public override Vector? FixedResolution {
			get {
				return coverage.LatLonResolution;
			}
		}

		public override double MinRecommendedZoomLevel
		{
			get {
				// Example: an owner that can scale plus a stored resolution of (0.01, 0.01) gives
				// -8; with no owner, ?? false makes it 0.
				if (owner?.CanScale ?? false)
				{
					if (FixedResolution != null)
					{
						return MIN_SCALE_ZOOM_LEVEL;
					}
				}
				return FIXED_RESOLUTION_ZOOM_LEVEL;
			}
		}

		public override double MaxRecommendedZoomLevel
		{
			get {
				// The short-circuit means owner.SupportedInterpolations is read only when owner is
				// not null.
				if ((owner?.CanScale ?? false) && owner.SupportedInterpolations.Count > 0)
				{
					return MAX_INTERPOLATION_ZOOM_LEVEL;
				}
				return FIXED_RESOLUTION_ZOOM_LEVEL;
			}
		}

		public override bool IsFavorite
		{
			get {
				return base.IsFavorite;
			}
			// The field must be set before UpdateFavorites, because the owner reads IsFavorite
			// back from this layer to decide whether to add or remove its identifier.
			set {
				favorite = value;
				owner?.UpdateFavorites(this);
				OnPropertyChanged(nameof(IsFavorite));
			}
		}

		public ICollection<string> SupportedInterpolations => owner?.SupportedInterpolations;

		public string NativeFormat => coverage?.NativeFormat;

		/// <summary>
		/// The coverage is assigned first because IsFavoriteCoverage reads Identifier and
		/// GetPreferredCRS reads DataSRS and Domain from it. CRS_KEY is the string "CRS", which
		/// matches the property name.
		/// </summary>
		public void UpdateProperties(WCSCoverage coverage)
		{
			this.coverage = coverage;
			coverageInfo = new MapCoverageInfo(coverage.GeoBounds, coverage.DataSRS, coverage.CRSBounds);
			favorite = owner?.IsFavoriteCoverage(this) ?? false;
			crs = GetPreferredCRS();
			OnPropertyChanged(nameof(MapCoverage));
			OnPropertyChanged(CRS_KEY);
		}

		/// <summary>
		/// The candidates are the coverage's own SRS list followed by the owner's supported CRS
		/// list, and CRSUtils picks one using the domain's SrsName when a domain exists.
		/// </summary>
		private string GetPreferredCRS() {
			var svrCrs = new List<string>(coverage.DataSRS);
			if (owner != null)
			{
				svrCrs.AddRange(owner.SupportedCRS);
			}
			return CRSUtils.GetPreferredCRS(svrCrs, Coverage.Domain?.SrsName);
		}
	}
}
