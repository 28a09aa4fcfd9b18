using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF.WMS
{
	/// <summary>
	/// MapLayer implementation for Web Map Service layers
	/// </summary>
	[Serializable]
	public class WMSMapLayer : WMSMapContainer
	{
		/// <summary>
		/// Constructor. Called when building from capabilities.
		/// </summary>
		/// <param name="title"></param>
		/// <param name="name"></param>
		/// <param name="owner"></param>
		public WMSMapLayer(string title, string name, IWMSMapLayerOwner owner) : base(title)
		{
			Name = name;
			KeyTitle = title;
			this.owner = owner;
			this.crs = "EPSG:4326";
		}

		/// <summary>
		/// Constructor. Called when building from capabilities.
		/// </summary>
		/// <param name="props"></param>
		/// <param name="owner"></param>
		public WMSMapLayer(WMSLayerInfo props, IWMSMapLayerOwner owner) : base(props.Title)
		{
			this.owner = owner;
			UpdateProps(props);
		}

		/// <summary>
		/// Constructor. Called when loading workspace.
		/// </summary>
		/// <param name="pmc"></param>
		/// <param name="owner"></param>
		public WMSMapLayer(PersistentMapContainer pmc, IWMSMapLayerOwner owner) : base(pmc)
		{
			this.owner = owner;
			// Children are rebuilt recursively with the same owner, so the whole subtree reports
			// to one server.
			Name = pmc.GetParameterValue<string>(NAME_KEY, null);
			KeyTitle = pmc.GetParameterValue<string>(KEYTITLE_KEY, Title);
			this.crs = pmc.GetParameterValue<string>(CRS_KEY, "EPSG:4326");

			foreach (PersistentMapContainer child in pmc.Children)
			{
				MapContainer newmc = new WMSMapLayer(child, owner);
				AddChildContainer(newmc);
			}
		}

		protected override void UpdateFromData(PersistentMapContainer pmc)
		{
			// nothing for this class
		}

		protected override ICollection<PersistentMapParam> GetPersistentParameters()
		{
			return new List<PersistentMapParam>() { new PersistentMapParam(NAME_KEY, this.Name),
				                                    new PersistentMapParam(KEYTITLE_KEY, this.KeyTitle),
													new PersistentMapParam(CRS_KEY, this.CRS) };
		}

		#region Parameters only read from Capabilities on Creation

		/// <summary>
		/// Map name.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Title used for cache keys.  Stored in the container's title.
		/// Needed here because the container's title field may be
		/// localized.
		/// </summary>
		public string KeyTitle { get; private set; }
		#endregion

		/// <summary>
		/// Indicates whether the map can be queried through GetFeatureInfo (if planned).
		/// </summary>
		public bool Queryable { get; private set; }

		/// <summary>
		/// Indicates number of servers the data arrived through to maintain accuracy.
		/// </summary>
		public uint Cascaded { get; private set; }

		/// <summary>
		/// Indicates that the opacity of the map is constant.
		/// </summary>
		public bool Opaque { get; private set; }

		/// <summary>
		/// Indicates whether child maps can be requested.
		/// </summary>
		public bool NoSubsets { get; private set; }

		/// <summary>
		/// Indicates minimum scale denominator to which the map is applicable.
		/// </summary>
		public double MinScaleDenominator { get; private set; }

		/// <summary>
		/// Indicates maximum scale denominator to which the map is applicable.
		/// </summary>
		public double MaxScaleDenominator { get; private set; }

		/// <summary>
		/// Indicates scale hint by which to reject maps too large for rendering.
		/// </summary>
		public double MinScaleHint { get; private set; }

		/// <summary>
		/// Indicates scale hint by which to reject maps too small for rendering.
		/// </summary>
		public double MaxScaleHint { get; private set; }

		/// <summary>
		/// Indicates that the map layer should be included in the favorites (thumbnail) queries.
		/// </summary>
		public override bool IsFavorite
		{
			// The setter writes the base field directly and then notifies the owner so that the
			// server's favourite set stays in step.
			get => base.IsFavorite;
			set
			{
				favorite = value;
				owner?.UpdateFavorites(this);
				OnPropertyChanged(nameof(IsFavorite));
			}
		}

		public override MapContainerType ContainerType => MapContainerType.MAP_LAYER;

		public override MapDataType DataType
		{
			get
			{
				// base class override
				return String.IsNullOrEmpty(Name) ? MapDataType.NONE : MapDataType.IMAGE;
			}
		}

		public override RemoteProtocol Protocol => RemoteProtocol.WMS;

		public override string ProtocolVersion
		{
			get
			{
				MapContainer msc = GetServerContainer();
				return (msc != null) ? msc.ProtocolVersion : base.ProtocolVersion;
			}
		}

		/// <summary>
		/// Get the bounding box associated with the map.
		/// </summary>
		public MapCoverageInfo MapCoverage => coverageInfo;

		/// <summary>
		/// Gets a geographic-coordinates-only bounding box associated with the map.
		/// </summary>
		public override LatLonBounds GeoBounds => coverageInfo?.Bounds;

		/// <summary>
		/// The server's preferred CRS in which to request data.
		/// </summary>
		public override string CRS => crs;

		public override ICollection<string> OutputFormats
		{
			get
			{
				MapContainer msc = GetServerContainer();
				return (msc != null) ? msc.OutputFormats : base.OutputFormats;
			}
		}

		public override RemoteServerInfo RemoteServerInfo => owner?.RemoteServerInfo;

		/// <summary>
		/// Gets the maximum supported image request size.  Some items from the server may be smaller
		/// than this, as this value also applies to Image servers.
		/// </summary>
		public Size MaxImageRequestSize => owner != null ? owner.MaxImageRequestSize : Size.Empty;

		/// <summary>
		/// Gets the fixed request size requested by the server.  This value is not currently used, but
		/// should theoretically preclude using aspect ratio to calculate request size.
		/// </summary>
		public override Size FixedSize => fixedSize;

		public override double MinRecommendedZoomLevel => CalcMinZoomLevel();
		public override double MaxRecommendedZoomLevel => CalcMaxZoomLevel();

		/// <summary>
		/// Scales the equatorial circumference by the diagonal-to-width ratio of the bounds, after
		/// correcting the width for the cosine of the mid latitude. For example, a square box at
		/// the equator gives scale = √2. Bounds with zero width make x zero, which turns the ratio
		/// into infinity.
		/// </summary>
		private static double GetMapZoomForScaleHint(LatLonBounds llb, double scaleHint)
		{
			// https://en.wikipedia.org/wiki/Mercator_projection#Generalization_to_any_parallel
			double curlat = Math.Cos(LatLonUtils.ToRadians((llb.North + llb.South) / 2)); // cosine(latitude in rad)
			double x = (llb.East - llb.West) * curlat;
			double y = llb.North - llb.South;
			double m_over_p = y / x;
			double scale = Math.Sqrt(1 + m_over_p * m_over_p);
			// relation between zoom level and map scale from https://www.maptiler.com/google-maps-coordinates-tile-bounds-projection/ 
			return Math.Log((WMSMapLayer.EARTH_CIRC_METERS * scale) / (scaleHint * 256), 2);
		}

		/// <summary>
		/// Gives zoom = log2(EARTH_CIRC_METERS / (d * 256 * 0.00028)), so a larger denominator is
		/// a smaller zoom. For example, d = 545,979 gives log2(40,075,160 / 39,135) ≈ log2(1024)
		/// = 10.
		/// </summary>
		private static double GetMapZoomForScaleDenom(double d)
		{
			// https://en.wikipedia.org/wiki/Web_Map_Service#Scale_parameter
			// We are speculating that the OGC uses 90 DPI for this conversion, which matches the Reporting Tool's DPI.
			// However, knowing two data points is insufficient to positively conclude this.
			// other sources use 72 DPI, which makes finding the correct zoom level more problematic.
			// https://en.wikipedia.org/wiki/Mercator_projection#Scale_factor
			// https://wiki.openstreetmap.org/wiki/Mercator
			return Math.Log(WMSMapLayer.EARTH_CIRC_METERS / (d * 256 * WMSMapLayer.WMS_PIXEL_WIDTH), 2);
		}

		/// <summary>
		/// When both a scale hint and a denominator are present, the denominator wins because it is
		/// applied last. The least zoom comes from the largest scale denominator. The result is
		/// capped at 19 so that it never exceeds the default maximum zoom.
		/// </summary>
		private double CalcMinZoomLevel()
		{
			if (Double.IsNaN(MaxScaleDenominator) && Double.IsNaN(MaxScaleHint))
			{
				return DEFAULT_MIN_ZOOM_LEVEL;
			}
			double retval = DEFAULT_MIN_ZOOM_LEVEL; // Least-zoom-out
			if (!Double.IsNaN(MaxScaleHint))
			{
				// GeoBounds is null when no bounds were reported, so this call needs bounds to be
				// present.
				retval = GetMapZoomForScaleHint(GeoBounds, MaxScaleHint);
			}
			if (!Double.IsNaN(MaxScaleDenominator))
			{
				retval = GetMapZoomForScaleDenom(MaxScaleDenominator);
			}
			return Math.Min(retval, DEFAULT_MAX_ZOOM_LEVEL);
		}

		/// <summary>
		/// Non-positive limits are skipped here, because they give an infinite or NaN zoom. The
		/// most zoom comes from the smallest scale denominator. The result is floored at 1.
		/// </summary>
		private double CalcMaxZoomLevel()
		{
			if (Double.IsNaN(MinScaleDenominator) && Double.IsNaN(MinScaleHint))
			{
				return DEFAULT_MAX_ZOOM_LEVEL;
			}
			double retval = DEFAULT_MAX_ZOOM_LEVEL; // most-zoomed-in
			if (!Double.IsNaN(MinScaleHint) && MinScaleHint > 0)
			{
				retval = GetMapZoomForScaleHint(GeoBounds, MinScaleHint);
			}
			if (!Double.IsNaN(MinScaleDenominator) && MinScaleDenominator > 0)
			{
				retval = GetMapZoomForScaleDenom(MinScaleDenominator);
			}
			return Math.Max(retval, DEFAULT_MIN_ZOOM_LEVEL);  // should be at least 1...
		}


		public override IList<MapParameterInfo> MapParameters => mapParameters.AsReadOnly();

		public override IList<MapStyleInfo> Styles => mapStyles.AsReadOnly();

		public override bool CanModifyChildren => false;

		protected override void ValidateChildForAdd(MapContainer child)
		{
			throw new InvalidOperationException("Unable to modify children of this container through the public interface.");
		}

		// during the reload from the server, never modifies structure, just properties and parameters of existing items.
		public void UpdateProps(WMSLayerInfo props)
		{
			Name = props.ID;
			KeyTitle = props.Title;
			Queryable = props.Queryable;
			Cascaded = props.Cascaded;
			Opaque = props.Opaque;
			NoSubsets = props.NoSubsets;

			SetProperty(ref this.fixedSize, new Size((int)props.FixedWidth, (int)props.FixedHeight), nameof(FixedSize));
			if (!String.IsNullOrWhiteSpace(props.Abstract))
			{
				DescDictionary[DESCRIPTION_KEY] = props.Abstract;
			}
			if (props.Keywords.Count > 0)
			{
				DescDictionary[KEYWORDS_KEY] = String.Join(", ", props.Keywords);
			}
			if (props.GeoBounds != null)
			{
				SetProperty(ref coverageInfo, new MapCoverageInfo(props.GeoBounds, props.DataSRS, props.CRSBounds), nameof(MapCoverage));
			}
			// Runs even when the new props carry no bounds, so it falls back to the previous
			// coverage or to MapCoverageInfo.Complete. It throws ApplicationException if none of
			// the listed CRSes is supported.
			crs = GetPreferredCRS(coverageInfo);
			SetProperty(ref this.mapParameters, new List<MapParameterInfo>(props.Parameters), nameof(MapParameters));
			SetProperty(ref this.mapStyles, new List<MapStyleInfo>(props.Styles), nameof(Styles));

			MinScaleDenominator = props.MinScaleDenominator;
			MaxScaleDenominator = props.MaxScaleDenominator;
			MinScaleHint = props.MinScaleHint;
			MaxScaleHint = props.MaxScaleHint;
			// Overwrites the favourite flag set by the owner on every refresh. A layer that
			// disappeared and came back picks up its current favourite status.
			favorite = owner?.IsFavoriteLayer(this) ?? false; // for symmetry check every time since maps can disappear on recapabilities
		}

		/// <summary>
		/// Geographic WGS84 identifiers are preferred in a fixed order. After those, the first
		/// listed CRS that CoordConverter supports is used.
		/// </summary>
		private static string GetPreferredCRS(MapCoverageInfo mci)
		{
			// We want the server's native coordinate system for the layer
			if (mci.CRS.Contains("EPSG:4326"))
			{
				return "EPSG:4326";
			}
			if (mci.CRS.Contains("CRS:84"))
			{
				return "CRS:84";
			}
			if (mci.CRS.Contains("URN:OGC:DEF:CRS:EPSG:6.6:4326"))
			{
				return "URN:OGC:DEF:CRS:EPSG:6.6:4326";
			}

			// Failing that, give us what we want if we support it
			foreach (var crs in mci.CRS)
			{
				if (GeodeWPFInterop.CoordLib.CoordConverter.IsSupportedCRS(crs))
				{
					return crs;
				}
			}

			// ... and otherwise fail
			throw new ApplicationException("None of the map's coordinate systems are currently supported.");
		}

		/// <summary>
		/// This is the entry point for setting sub-layers
		/// </summary>
		/// <param name="layerInfo"></param>
		/// <param name="owner"></param>
		/// <param name="cancelToken"></param>
		public void UpdateChildren(WMSLayerInfo layerInfo, IWMSMapLayerOwner owner, CancellationToken cancelToken)
		{
			// Reconciles children with the capabilities: matching children are updated, missing
			// ones are created, and any that are no longer listed are dropped. Cancellation may
			// leave the tree partly updated.
			List<WMSMapLayer> layers = new List<WMSMapLayer>();

			foreach (WMSLayerInfo ml in layerInfo.Layers)
			{
				WMSMapLayer l = AddOrReplaceLayer(ml, owner);
				layers.Add(l);
				l.UpdateChildren(ml, owner, cancelToken);
				cancelToken.ThrowIfCancellationRequested();
			}

			// Comparison is by reference, so only the instances returned by AddOrReplaceLayer
			// survive.
			RemoveOldLayers(layers);
		}

		// Returns the topmost container that represents the server the data is on.
		public MapContainer GetServerContainer()
		{
			MapContainer next = Parent;
			while ((next != null) && (next.ContainerType != MapContainerType.SERVER))
			{
				next = next.Parent;
			}
			return next;
		}

		// Server name :/ path name :/ curr name
		public string ServerPathName
		{
			get
			{
				// Builds the path from the leaf upward and then reverses it, giving
				// host/path/ancestor titles/KeyTitle.
				List<string> retval = new List<string>() { KeyTitle };
				MapContainer next = Parent;
				while ((next != null) && (next.ContainerType != MapContainerType.SERVER))
				{
					if (next is WMSMapLayer wl)
					{
						retval.Add(wl.KeyTitle);
					}
					next = next.Parent;
				}
				// next is the WMSServer
				if (next != null)
				{
					Uri u = new Uri(next.RemoteServerInfo.URI);
					string abspath = u.AbsolutePath ?? "";
					// Drops the leading slash so the join does not produce a double "/".
					if (abspath.StartsWith("/")) { abspath = abspath.Substring(1); }
					retval.Add(abspath);
					retval.Add(u.Host);
				}
				retval.Reverse();
				return string.Join("/", retval);
			}
		}

		private WMSMapLayer AddOrReplaceLayer(WMSLayerInfo props, IWMSMapLayerOwner owner)
		{
			// Children are matched by Name and KeyTitle, as the server matches its own, so two
			// siblings that share a title stay apart. A non-WMSMapLayer child would cause a
			// NullReferenceException.
			WMSMapLayer layer = ChildContainers.Where(child => (child as WMSMapLayer).Name == props.ID && (child as WMSMapLayer).KeyTitle == props.Title).Select(child => child as WMSMapLayer).SingleOrDefault();
			if (layer != null)
			{
				layer.UpdateProps(props);
				// Recomputed after UpdateProps so that the favourite flag reflects this owner,
				// which may differ from the owner the layer was built with.
				layer.favorite = owner.IsFavoriteLayer(layer);
				return layer;
			}

			WMSMapLayer newlayer = new WMSMapLayer(props, owner);
			newlayer.favorite = owner.IsFavoriteLayer(newlayer);
			AddChildContainer(newlayer);
			return newlayer;
		}

		private void RemoveOldLayers(IList<WMSMapLayer> keepers)
		{
			ChildContainers.RemoveAll(item => !keepers.Contains(item));
		}

		private const string NAME_KEY = "InternalName";
		private const string KEYTITLE_KEY = "InternalTitle";
		private const string CRS_KEY = "CRS";

		private readonly IWMSMapLayerOwner owner;

		// The CRS that we'll end up using.  CRSes are supposed to be inherited, but
		// people weren't doing that for a while (they defined CRSes on leaf layers only).
		private string crs = null;

		private MapCoverageInfo coverageInfo = MapCoverageInfo.Complete;
		private List<MapParameterInfo> mapParameters = new List<MapParameterInfo>();
		private List<MapStyleInfo> mapStyles = new List<MapStyleInfo>();
		private Size fixedSize = Size.Empty;
		private const double EARTH_CIRC_METERS = 40075160.0;  // at the equator.
		private const double WMS_PIXEL_WIDTH = 0.00028; // m
	}
}
