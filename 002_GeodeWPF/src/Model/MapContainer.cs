/*
 * Base model for a node in a tree of map sources. Each node has a validated title, descriptive and
 * contact values exposed through read-only observable views, and an ordered observable list of
 * children, each pointing back to its parent. Virtual defaults for projection, tile size, zoom
 * range and download limits are overridden by subclasses. A node is built from a title or from a
 * PersistentMapContainer, whose generic parameters supply attribution, legends, a persistent id
 * and a download-all-scales flag. GetPersistentParameterCollection writes the subtype's parameters
 * plus the attribution back out. Binary serialization drops parent links and the views, and
 * deserialization hooks rebuild them, which DeepClone depends on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Media;
using System.Xml.XPath;

using GeodeWPFCommon;
using GeodeWPF.Utils;
using GeodeWPF.Common;

using GeodeWPFInterop;
using GeodeWPFInterop.CoordLib;

using MapControl;

using Microsoft.Win32;

namespace GeodeWPF.Model
{
	/// <summary>
	/// Map container.
	/// </summary>
	[Serializable]
	public abstract class MapContainer : BindableBase, IDeserializationCallback, IDisposable
	{
		#region Constants


		public const string ONLINE_TITLE_KEY = "Title";
		public const string ONLINE_REFERENCE_KEY = "Reference";
		public const string DESCRIPTION_KEY = "Description";
		public const string FEES_KEY = "Fees";
		public const string ACCESS_KEY = "Access Restrictions";
		public const string CONTACT_KEY = "Contact";
		public const string CONTACT_NAME_KEY = "Name";
		public const string CONTACT_POS_KEY = "Position";
		public const string CONTACT_ORG_KEY = "Organization";
		public const string CONTACT_ADDRESS_KEY = "Address";
		public const string CONTACT_VOICE_KEY = "Voice";
		public const string CONTACT_EMAIL_KEY = "Email";
		public const string KEYWORDS_KEY = "Keywords";

		/// <summary>
		/// Names of generic parameters read by the persistent-data constructor; only the
		/// attribution one is also written back by GetPersistentParameterCollection.
		/// </summary>
		public const string ATTRIBUTION_PARAM_KEY = "attribution";
		public const string DOWNLOAD_ALL_SCALES_KEY = "allscales";

		/// <summary>
		/// The pattern is not anchored, so any parameter name containing "legend" followed by a
		/// digit, such as "legend2" or "xlegend2x", is treated as a legend.
		/// </summary>
		public static readonly Regex LegendParamMatcher = new Regex("legend[0-9]+");
		public const string DEFAULT_LEGEND_FORMAT = "image/png";

		/// <summary>
		/// Returned by MinRecommendedZoomLevel and MaxRecommendedZoomLevel unless a subclass
		/// overrides them.
		/// </summary>
		public const int DEFAULT_MIN_ZOOM_LEVEL = 1;
		public const int DEFAULT_MAX_ZOOM_LEVEL = 19;

		#endregion

		#region Non-Public Members

		private string title;
		private bool predefined;
		protected bool favorite;
		/// <summary>
		/// Not serialized; OnDeserialization sets it again from the parent's side after the graph
		/// is restored.
		/// </summary>
		[NonSerialized]
		private MapContainer parent;
		private IDictionary<string,string> descValues;
		private ICollection<ContactInfo> contactValues;
		/// <summary>
		/// These views are not serialized; OnDeserialized rebuilds them from the restored
		/// collections.
		/// </summary>
		[NonSerialized]
		private ReadOnlyObservableDictionaryEx<string,string> descValuesRO;
		[NonSerialized]
		private ReadOnlyObservableCollectionEx<ContactInfo> contactValuesRO;
		private ObservableCollectionEx<MapContainer> children;
		[NonSerialized]
		private ReadOnlyObservableCollectionEx<MapContainer> childrenRO;
		/// <summary>
		/// Raw attribution parameter text, kept so it can be saved again. Only the persistent-data
		/// constructor sets it, so a container made from a bare title never emits an attribution
		/// parameter.
		/// </summary>
		private readonly string staticAttributionSrc;

		#endregion

		#region Constructors

		/// <summary>
		/// Each mutable collection is created as its observable type and handed to a read-only
		/// wrapper, which is what the public properties return. The title check is the same one
		/// ValidateTitle applies on later changes.
		/// </summary>
		protected MapContainer(string title)
		{
			if (String.IsNullOrWhiteSpace(title))
			{
				throw new ArgumentException("Title must contain at least one visible character.");
			}

			this.title = title;

			ObservableDictionaryEx<string,string> dict = new ObservableDictionaryEx<string,string>();
			descValues = dict;
			descValuesRO = new ReadOnlyObservableDictionaryEx<string,string>(dict);

			ObservableCollectionEx<ContactInfo> cic = new ObservableCollectionEx<ContactInfo>();
			contactValues = cic;
			contactValuesRO = new ReadOnlyObservableCollectionEx<ContactInfo>(cic);

			children = new ObservableCollectionEx<MapContainer>();
			childrenRO = new ReadOnlyObservableCollectionEx<MapContainer>(children);
		}

		/// <summary>
		/// A null or blank pmc.Title throws ArgumentException through the chained constructor
		/// before any parameter is read.
		/// </summary>
		protected MapContainer(PersistentMapContainer pmc) : this(pmc.Title)
		{
			predefined = pmc.IsPredefined;
			favorite = pmc.IsFavorite;

			// Only the first attribution parameter is used. Its value feeds the provider and is
			// also kept for saving.
			PersistentMapParam param = pmc.Parameters.FirstOrDefault(p => p.Name == ATTRIBUTION_PARAM_KEY);
			if (param != null)
			{
				AttributionProvider = new BasicStaticAttributionProvider(null, param.Value);
				staticAttributionSrc = param.Value;
			}

			// Legend parameters are sorted by name as strings, so legend1, legend10 and legend2
			// come out in that order. Each becomes a PNG legend with width and height 0.
			List<MapLegendInfo> legends = 
				(from p in pmc.Parameters
				where LegendParamMatcher.IsMatch(p.Name)
				orderby p.Name
				select new MapLegendInfo(DEFAULT_LEGEND_FORMAT, p.Value, 0, 0))
				.ToList();

			if (legends.Count > 0)
			{
				LegendProvider = new BasicStaticLegendProvider(legends);
			}
			
			// SingleOrDefault gives null when there is no "__uid" parameter and throws
			// InvalidOperationException when there are several.
			PersistentUid = pmc.Parameters.SingleOrDefault(p => p.Name == "__uid")?.Value;
			
			// A missing parameter reads as "true". A value other than exactly "true" or "false",
			// such as "True" or "yes", leaves the field at its initializer value of true, so only
			// "false" turns the recommendation off.
			string kAllScalesHack = pmc.Parameters.FirstOrDefault(p => p.Name == DOWNLOAD_ALL_SCALES_KEY)?.Value ?? "true";
			if (kAllScalesHack == "true")
			{
				downloadAllScalesRecommendation = true;
			}
			else if (kAllScalesHack == "false")
			{
				downloadAllScalesRecommendation = false;
			}
		}

		#endregion

		/// <summary>
		/// Title goes through its validating setter first, so a blank title throws before the flags
		/// or the subtype's data change.
		/// </summary>
		public void Update(PersistentMapContainer pmc)
		{
			Title = pmc.Title;
			IsPredefined = pmc.IsPredefined;
			IsFavorite = pmc.IsFavorite;
			UpdateFromData(pmc);
		}

		#region Properties

		public abstract MapContainerType ContainerType
		{
			get;
		}

		public virtual RemoteServerInfo RemoteServerInfo
		{
			get
			{
				return null;
			}
		}

		public virtual RemoteProtocol Protocol
		{
			get
			{
				return RemoteProtocol.LOCAL;
			}
		}

		public virtual string ProtocolName
		{
			get
			{
				return Protocol.ToString();
			}
		}

		public virtual string ProtocolVersion
		{
			get
			{
				return null;
			}
		}

		public virtual LatLonBounds GeoBounds
		{
			get
			{
				return LatLonBounds.All;
			}
		}

		public virtual string CRS
		{
			get
			{
				return "EPSG:3857";
			}
		}

		public virtual ICollection<string> OutputFormats
		{
			get
			{
				return new string[0];
			}
		}

		public virtual System.Drawing.Size FixedSize
		{
			get
			{
				return System.Drawing.Size.Empty;
			}
		}

		public virtual double MinRecommendedZoomLevel
		{
			get
			{
				return DEFAULT_MIN_ZOOM_LEVEL;
			}
		}

		public virtual double MaxRecommendedZoomLevel
		{
			get
			{
				return DEFAULT_MAX_ZOOM_LEVEL;
			}
		}

		/// <summary>
		/// Set only by the persistent-data constructor; true whenever no parameter turned it off.
		/// </summary>
		private bool downloadAllScalesRecommendation = true;

		public virtual bool DownloadAllScalesRecommended
		{
			get
			{
				return downloadAllScalesRecommendation;
			}
		}

		public virtual Vector? FixedResolution
		{
			get
			{
				return null;
			}
		}

		public virtual System.Drawing.Size TileSize
		{
			get
			{
				return new System.Drawing.Size(256, 256);
			}
		}

		public virtual int MinDownloadSize
		{
			get
			{
				return 128;
			}
		}

		public virtual int MaxDownloadSize
		{
			get
			{
				return 65536;
			}
		}

		public virtual bool IsTileBased
		{
			get
			{
				return true;
			}
		}

		public virtual int MaxDownloadTasks
		{
			get
			{
				return 4;
			}
		}

		public abstract MapDataType DataType
		{
			get;
		}

		/// <summary>
		/// Validation runs before SetProperty, so an invalid value throws and the old title stays.
		/// </summary>
		public string Title
		{
			get
			{
				return title;
			}
			set
			{
				ValidateTitle(value);

				SetProperty(
					ref title,
					value,
					ONLINE_TITLE_KEY);
			}
		}

		/// <summary>
		/// Walks parent links up to the root and joins titles root-first with '/'. For example,
		/// "Roads" under "Local" under "All" gives "All/Local/Roads".
		/// </summary>
		public string PathName
		{
			get
			{
				List<string> invPath = new List<string>();
				invPath.Add(Title);
				MapContainer pathParent = Parent;
				while (pathParent != null)
				{
					invPath.Add(pathParent.Title);
					pathParent = pathParent.Parent;
				}
				invPath.Reverse();
				return String.Join("/", invPath);
			}
		}

		public virtual bool IsPredefined
		{
			get
			{
				return predefined;
			}
			set
			{
				SetProperty(ref predefined, value);
			}
		}

		public virtual bool IsFavorite
		{
			get
			{
				return favorite;
			}
			set
			{
				SetProperty(ref favorite, value);
			}
		}

		/// <summary>
		/// The backing field is not serialized, so a deserialized or cloned node has a null
		/// provider even though staticAttributionSrc is kept.
		/// </summary>
		[field: NonSerialized]
		public IStaticAttributionProvider AttributionProvider
		{
			get;
			set;
		}

		public IStaticLegendProvider LegendProvider
		{
			get;
			set;
		}

		public ReadOnlyObservableDictionaryEx<string, string> DescriptiveValues
		{
			get
			{
				return descValuesRO;
			}
		}

		public ReadOnlyObservableCollectionEx<ContactInfo> ContactValues
		{
			get
			{
				return contactValuesRO;
			}
		}

		public virtual IList<MapParameterInfo> MapParameters
		{
			get
			{
				return new MapParameterInfo[0];
			}
		}

		public virtual IList<MapStyleInfo> Styles
		{
			get
			{
				return new MapStyleInfo[0];
			}
		}

		/// <summary>
		/// The setter raises no change notification, so code that links or unlinks a node raises
		/// "Parent" on the child itself after updating the list.
		/// </summary>
		public MapContainer Parent
		{
			get
			{
				return parent;
			}
			protected set
			{
				parent = value;
			}
		}

		public ReadOnlyObservableCollectionEx<MapContainer> Children
		{
			get
			{
				return childrenRO;
			}
		}

		/// <summary>
		/// Get-only: holds the "__uid" parameter value from the persistent constructor and is null
		/// for nodes made from a title.
		/// </summary>
		public string PersistentUid
		{
			get;
		}

		#endregion

		#region Helper Methods

		/// <summary>
		/// Climbs the parent chain until a node has its own provider, returning null if none does
		/// up to the root.
		/// </summary>
		public IStaticAttributionProvider GetApplicableAttributionProvider()
		{
			return AttributionProvider ?? Parent?.GetApplicableAttributionProvider();
		}

		public IStaticLegendProvider GetApplicableLegendProvider()
		{
			return LegendProvider ?? Parent?.GetApplicableLegendProvider();
		}

		/// <summary>
		/// With a null name the first style is returned. With a name, only an exact case-sensitive
		/// match counts, so an unknown name gives null rather than the first style.
		/// </summary>
		public MapStyleInfo FirstNamedStyleOrDefault(string name)
		{
			MapStyleInfo style = Styles?.FirstOrDefault();
			if (name != null)
			{
				style = Styles?.FirstOrDefault(s => s.Name == name);
			}
			return style;
		}

		#endregion

		#region Additional Services

		public abstract bool CanModifyChildren
		{
			get;
		}

		/// <summary>
		/// Only an InvalidOperationException from ValidateChildForAdd counts as "no"; other
		/// exceptions propagate. CanModifyChildren and the child's current parent are not checked,
		/// so true does not guarantee that InsertChild succeeds.
		/// </summary>
		public virtual bool CanAddChild(MapContainer child)
		{
			try
			{
				ValidateChildForAdd(child);
			}
			catch (InvalidOperationException)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Inserts at Count; for a child already in this list that means moving it to the last
		/// place.
		/// </summary>
		public void AddChild(MapContainer child)
		{
			InsertChild(children.Count, child);
		}

		/// <summary>
		/// Checks run in order: modifiability, same-parent move, rejection of a child owned
		/// elsewhere, then subtype validation, then insertion.
		/// </summary>
		public void InsertChild(int index, MapContainer child)
		{
			if (!CanModifyChildren)
			{
				throw new InvalidOperationException("Unable to modify children of this container through the public interface.");
			}

			if (ReferenceEquals(child.Parent, this))
			{
				// handling move change in collection instead
				int oldIdx = children.IndexOf(child);
				// AddChild's index is one past the end, which for a child already here is the
				// last place.
				index = Math.Min(index, children.Count - 1);
				// For example, with three children and AddChild on the first, index 3 is clamped
				// to 2 and the child moves from 0 to 2.
				if (oldIdx != index)
				{
					MoveChild(oldIdx, index);
				}
				return;
			}

			if (child.Parent != null)
			{
				throw new InvalidOperationException("The given child already belongs to another container.  Remove the child from its container before adding it to another.");
			}

			// Any validation failure is wrapped in an AggregateException, unlike the
			// InvalidOperationExceptions thrown above, so callers read InnerExceptions to find the
			// cause.
			try
			{
				ValidateChildForAdd(child);
			}
			catch (Exception ex)
			{
				throw new AggregateException(new Exception[] { ex });
			}

			InsertChildContainer(index, child);
		}

		public void RemoveChild(MapContainer child)
		{
			if (!CanModifyChildren)
			{
				throw new InvalidOperationException("Unable to modify children of this container through the public interface.");
			}

			if (!ReferenceEquals(child.Parent, this))
			{
				throw new InvalidOperationException("The given child does not belong to this container.");
			}

			// Parent is cleared before the list changes and "Parent" is raised only afterwards, so
			// a listener sees the child already detached.
			child.Parent = null;
			children.Remove(child);

			child.OnPropertyChanged("Parent");
		}

		public virtual bool CanLoadChildren
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The base version loads nothing; it only throws OperationCanceledException if the token
		/// is already cancelled.
		/// </summary>
		public virtual void LoadChildren(CancellationToken cancelToken)
		{
			cancelToken.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Reorders within the list only. Parent links stay the same and CanModifyChildren is not
		/// checked here.
		/// </summary>
		public virtual void MoveChild(int oldIndex, int newIndex)
		{
			children.Move(oldIndex, newIndex);
		}

		#endregion

		#region Protected Helpers

		/// <summary>
		/// Protected access to the mutable stores behind the public read-only views, for subclasses
		/// to fill.
		/// </summary>
		protected IDictionary<string,string> DescDictionary
		{
			get
			{
				return descValues;
			}
		}

		protected ICollection<ContactInfo> ContactDictionary
		{
			get
			{
				return contactValues;
			}
		}

		protected ObservableCollectionEx<MapContainer> ChildContainers
		{
			get
			{
				return children;
			}
		}

		/// <summary>
		/// Skips CanModifyChildren, ValidateChildForAdd and the current-parent check, so a child
		/// passed here that belongs to another container would end up in two lists.
		/// </summary>
		protected void InsertChildContainer(int index, MapContainer child)
		{
			child.Parent = this;
			children.Insert(index, child);
			child.OnPropertyChanged("Parent");
		}

		protected void AddChildContainer(MapContainer child)
		{
			child.Parent = this;
			children.Add(child);
			child.OnPropertyChanged("Parent");
		}

		protected abstract void ValidateChildForAdd(MapContainer child);

		protected virtual void ValidateTitle(string title)
		{
			if (String.IsNullOrWhiteSpace(title))
			{
				throw new ArgumentException("Title must contain at least one visible character.");
			}
		}

		#endregion

		#region Serialization Methods

		protected abstract void UpdateFromData(PersistentMapContainer pmc);

		/// <summary>
		/// Subtype parameters come first, with null treated as none. The attribution parameter is
		/// appended last, and only when one was loaded.
		/// </summary>
		public ICollection<PersistentMapParam> GetPersistentParameterCollection()
		{
			ICollection<PersistentMapParam> typeSpecific = GetPersistentParameters();
			List<PersistentMapParam> final = new List<PersistentMapParam>();
			if (typeSpecific != null)
			{
				final.AddRange(typeSpecific);
			}
			if (staticAttributionSrc != null)
			{
				final.Add(new PersistentMapParam(ATTRIBUTION_PARAM_KEY, staticAttributionSrc));
			}
			return final;
		}

		protected abstract ICollection<PersistentMapParam> GetPersistentParameters();

		#endregion

		#region Deserialization Methods

		/// <summary>
		/// Runs once this object's fields are restored and recreates the non-serialized views. The
		/// as-casts yield null if a restored collection is not the observable type.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			descValuesRO = new ReadOnlyObservableDictionaryEx<string,string>(descValues as ObservableDictionaryEx<string,string>);
			contactValuesRO = new ReadOnlyObservableCollectionEx<ContactInfo>(contactValues as ObservableCollectionEx<ContactInfo>);
			childrenRO = new ReadOnlyObservableCollectionEx<MapContainer>(children);
		}

		void IDeserializationCallback.OnDeserialization(Object sender)
		{
			OnDeserialization(sender);
		}

		/// <summary>
		/// Restores each child's back-pointer from this side, because Parent is not serialized.
		/// </summary>
		protected void OnDeserialization(Object sender)
		{
			foreach (MapContainer child in children)
			{
				child.Parent = this;
			}
		}

		#endregion

		#region Cloning

		/// <summary>
		/// Copies the whole subtree with a BinaryFormatter round trip. The copy's own Parent is
		/// null, while its children point to their copied parents. Serialize throws if any object
		/// reachable from a serialized field is not serializable.
		/// </summary>
		public MapContainer DeepClone()
		{
			IFormatter formatter = new BinaryFormatter();
			using (MemoryStream stream = new MemoryStream())
			{
				formatter.Serialize(stream, this);
				stream.Seek(0, SeekOrigin.Begin);
				return (MapContainer)formatter.Deserialize(stream);
			}
		}

		#endregion

		#region IDisposable Implementation

		private bool disposedValue = false;

		/// <summary>
		/// The flag makes repeated calls do nothing. A call with disposing false releases nothing
		/// but still marks the object disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// dispose managed resources
					if (descValuesRO != null)
					{
						descValuesRO.Dispose();
					}
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		#endregion
	}

	/// <summary>
	/// Coverage of a map: a latitude/longitude box, the upper-cased names of its CRSs and a cache
	/// of bounds per CRS.
	/// </summary>
	[Serializable]
	public class MapCoverageInfo
	{
		private readonly IDictionary<string, MapCRSBounds> crsbounds;

		public MapCoverageInfo(LatLonBounds bounds, ICollection<string> crs, ICollection<MapCRSBounds> crsbounds)
		{
			if (bounds == null)
			{
				throw new ArgumentNullException("bounds");
			}
			if (crs == null)
			{
				throw new ArgumentNullException("crs");
			}
			if (crsbounds == null)
			{
				throw new ArgumentNullException("crsbounds");
			}

			Bounds = bounds;

			// The public CRS list is upper-cased, but the bounds dictionary keys each entry by its
			// CRS text as given, with case-sensitive default comparison. A later entry for the
			// same CRS replaces an earlier one.
			List<string> ucast = new List<string>(crs.Count);
			foreach (string c in crs)
			{
				ucast.Add(c.ToUpperInvariant());
			}
			CRS = ucast.AsReadOnly();

			this.crsbounds = new Dictionary<string, MapCRSBounds>();
			foreach (MapCRSBounds cb in crsbounds)
			{
				this.crsbounds[cb.CRS] = cb;
			}
		}

		public MapCoverageInfo(LatLonBounds bounds, MapCRSBounds crsBounds)
		{
			if (bounds == null)
			{
				throw new ArgumentNullException("bounds");
			}
			if (crsBounds == null)
			{
				throw new ArgumentNullException("crsBounds");
			}

			Bounds = bounds;
			CRS = new List<string>() { crsBounds.CRS.ToUpper() };
			this.crsbounds = new Dictionary<string, MapCRSBounds>() { { crsBounds.CRS, crsBounds } };
		}

		public LatLonBounds Bounds
		{
			get;
			private set;
		}

		public IList<string> CRS
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the cached entry when present. Otherwise it projects the box from EPSG:4326 into
		/// crs, caches the result and returns it, so each distinct name is transformed once.
		/// </summary>
		public MapCRSBounds GetCRSBounds(string crs)
		{
			MapCRSBounds ret;
			if (crsbounds.TryGetValue(crs, out ret))
			{
				return ret;
			}

			CoordConverter cc = CoordConverter.Create("EPSG:4326", crs, false);
			Rect bbox = new Rect(
				new Point(Bounds.West, Bounds.South),
				new Point(Bounds.East, Bounds.North));

			Rect crsbbox = cc.Transform(bbox);
			// WPF's Rect.Top is the smaller Y, so it fills the bottom (MinY) slot and Rect.Bottom
			// fills the top (MaxY) slot.
			ret = new MapCRSBounds(crs, crsbbox.Left, crsbbox.Right, crsbbox.Top, crsbbox.Bottom);
			crsbounds[crs] = ret;

			return ret;
		}

		#region Complete Coverage

		public static MapCoverageInfo Complete
		{
			get
			{
				return completeBounds;
			}
		}

		/// <summary>
		/// A single shared instance with no CRS entries; GetCRSBounds calls on it all cache into
		/// this one dictionary.
		/// </summary>
		private static readonly MapCoverageInfo completeBounds =
			new MapCoverageInfo(LatLonBounds.All, new string[0], new MapCRSBounds[0]);

		#endregion
	}
}
