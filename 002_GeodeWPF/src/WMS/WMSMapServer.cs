using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using Size = System.Drawing.Size;

namespace GeodeWPF.WMS
{
	[Serializable]
	public class WMSMapServer : WMSMapContainer, IWMSMapLayerOwner
	{
		private const string FAVORITES_LIST_KEY = "Favorites";
		private const string STRICT_AXIS_ORDER_KEY = "StrictAxisOrder";
		private const string GETMAP_REQUEST_URI_KEY = "GetMapRequestUri";
		private const string OUTPUT_FMT_KEY = "OutputFormat";
		private const string WMS_VER_KEY = "WMSVersion";

		public WMSMapServer(string title, RemoteServerInfo rsi) : base(title)
		{
			this.remoteServerInfo = new RemoteServerInfo(rsi);
		}

		public WMSMapServer(PersistentMapContainer pmc) : base(pmc)
		{
			this.remoteServerInfo = new RemoteServerInfo();
			// Single throws unless exactly one "url" parameter was saved.
			this.remoteServerInfo.URI = pmc.Parameters.Single(kvp => (kvp.Name == "url")).Value;
			string verstr = pmc.GetParameterValue<string>(WMS_VER_KEY, WMSUtils.DEFAULT_WMS_VERSION.ToString());
			this.wmsVersion = new MMRVersion(verstr);
			this.useStrictAxisOrdering = pmc.GetParameterValue<bool>(STRICT_AXIS_ORDER_KEY, true);

			List<string> favList = pmc.Parameters.Where(kvp => kvp.Name == "Favorite").Select(kvp => kvp.Value).ToList();
			// A favourite server with no saved layer names still gets an empty set, which
			// IsFavoriteLayer treats as meaning every data layer.
			if (favList.Count > 0 || base.IsFavorite)
			{
				this.favoriteLayers = new HashSet<string>(favList);
			}
			string gmUri = pmc.GetParameterValue<string>(GETMAP_REQUEST_URI_KEY, null);
			if (gmUri != null)
			{
				this.GetMapUri = new Uri(gmUri);
			}
			string ofmt = pmc.GetParameterValue<string>(OUTPUT_FMT_KEY, null);
			if (ofmt != null)
			{
				outputFormats.Add(ofmt);
			}
			// children
			foreach (PersistentMapContainer child in pmc.Children)
			{
				MapContainer newmc = new WMSMapLayer(child, this);
				AddChildContainer(newmc);
			}
		}

		protected override ICollection<PersistentMapParam> GetPersistentParameters()
		{
			List<PersistentMapParam> retval = new List<PersistentMapParam>();
			retval.Add(new PersistentMapParam("url", remoteServerInfo.URI));
			retval.Add(new PersistentMapParam(WMS_VER_KEY, wmsVersion.ToString()));
			retval.Add(new PersistentMapParam(STRICT_AXIS_ORDER_KEY, useStrictAxisOrdering.ToString()));
			if (getMapUri != null)
			{
				retval.Add(new PersistentMapParam(GETMAP_REQUEST_URI_KEY, getMapUri.ToString()));
			}
			if (favoriteLayers != null)
			{
				foreach (string l in favoriteLayers)
				{
					retval.Add(new PersistentMapParam("Favorite", l));
				}
			}
			else if (IsFavorite)
			{
				// A favourite server whose layers were all unmarked is saved with a name no layer
				// has, since no name at all reads back as every layer.
				retval.Add(new PersistentMapParam("Favorite", string.Empty));
			}
			// A failure to pick a format leaves the output format out of the saved parameters
			// rather than aborting the save.
			try
			{
				string fmt = GeodeUtils.GetPreferredImageFormat(this);
				if (fmt != null)
				{
					retval.Add(new PersistentMapParam(OUTPUT_FMT_KEY, fmt));
				}
			}
			catch (ApplicationException)
			{
				retval.RemoveAll(pmp => (pmp.Name == OUTPUT_FMT_KEY));
			}
			return retval;
		}

		protected override void UpdateFromData(PersistentMapContainer pmc)
		{
			UseStrictAxisOrdering = pmc.GetParameterValue<bool>(STRICT_AXIS_ORDER_KEY, this.useStrictAxisOrdering);
			string url = pmc.GetParameterValue<string>("url", null);
			// Changing the URL invalidates everything learned from the old server.
			// Capability-derived state is reset and the children are dropped so that they reload.
			if ((url != null) && (!remoteServerInfo.URI.Equals(url, StringComparison.InvariantCultureIgnoreCase)))
			{
				remoteServerInfo.URI = url;
				wmsVersion = WMSUtils.DEFAULT_WMS_VERSION;
				maxLayersPerRequest = 0;
				maxImageRequestSize = Size.Empty;
				outputFormats.Clear();
				coverageInfo = MapCoverageInfo.Complete;
				getMapUri = null;
				// Removes the stale GetMap URI from pmc so that the check below does not restore
				// it.
				pmc.Parameters.RemoveAll(i => i.Name.Equals(GETMAP_REQUEST_URI_KEY));

				OnPropertyChanged(nameof(RemoteServerInfo));
				OnPropertyChanged(nameof(ProtocolVersion));
				OnPropertyChanged(nameof(MaxImageRequestSize));
				OnPropertyChanged(nameof(OutputFormats));
				OnPropertyChanged(nameof(MapCoverage));
				OnPropertyChanged(nameof(GetMapUri));
				ChildContainers.Clear(); // force new cache
			}
			string gmUri = pmc.GetParameterValue<string>(GETMAP_REQUEST_URI_KEY, null);
			if (gmUri != null)
			{
				this.GetMapUri = new Uri(gmUri);
			}
		}


		/// <summary>
		/// Indicates that the server and all its "favorite" layers are to be plotted in the favorites (thumbnail) maps.
		/// </summary>
		public override bool IsFavorite
		{
			get => base.IsFavorite;
			set
			{
				favorite = value;
				UpdateFavorites();
				OnPropertyChanged(nameof(IsFavorite));
			}
		}

		public override MapContainerType ContainerType => MapContainerType.SERVER;

		public override MapDataType DataType => MapDataType.NONE;

		public override RemoteServerInfo RemoteServerInfo => remoteServerInfo;

		public override RemoteProtocol Protocol => RemoteProtocol.WMS;

		public override string ProtocolVersion => WMSVersion.ToString();

		/// <summary>
		/// Get the bounding box associated with the map.
		/// </summary>
		public MapCoverageInfo MapCoverage => coverageInfo;

		/// <summary>
		/// Gets a geographic-coordinates-only bounding box associated with the map.
		/// </summary>
		public override LatLonBounds GeoBounds => coverageInfo?.Bounds;

		public override ICollection<string> OutputFormats => outputFormats.AsReadOnly();

		public Size MaxImageRequestSize => this.maxImageRequestSize;
		public override bool CanModifyChildren => false;

		protected override void ValidateChildForAdd(MapContainer child)
		{
			throw new InvalidOperationException("Unable to modify children of this container through the public interface.");
		}


		public MMRVersion WMSVersion => wmsVersion;
		public bool UseStrictAxisOrdering
		{
			get => useStrictAxisOrdering;
			set
			{
				SetProperty(ref useStrictAxisOrdering, value, nameof(UseStrictAxisOrdering));
			}
		}

        public Uri GetMapUri
        {
            // Falls back to the base server URL when capabilities gave no GetMap endpoint.
            get => getMapUri ?? new Uri(RemoteServerInfo.URI);
            private set => SetProperty(ref this.getMapUri, value, nameof(GetMapUri));
        }

        public override bool CanLoadChildren => true;

		public override void LoadChildren(CancellationToken cancelToken)
		{
			WMSServerCapabilities caps = WMSUtils.GetServerCapabilities(this.remoteServerInfo, useStrictAxisOrdering, cancelToken);
			if (caps.IsValid)
			{
				UpdateMapServerProps(caps);
				cancelToken.ThrowIfCancellationRequested();
				// The first dataset is taken as the root layer. LoadChildren assumes it is a
				// WMSLayerInfo, while UpdateMapServerProps checks for null.
				WMSLayerInfo li = caps.DataSets.First() as WMSLayerInfo;
				AddLayers(li, cancelToken);
				// Adds to favoriteLayers, so this assumes the set is non-null whenever the server
				// is a favourite.
				if (this.IsFavorite)
				{
					foreach (WMSMapLayer l in this.Children.Flatten(t => t.Children))
					{
						if (l.IsFavorite) { this.favoriteLayers.Add(l.Name); }
					}
				}
			}
			// A partial document is still applied above before the error is raised.
			if (caps.Exception != null)
			{
				throw new AggregateException("The server returned a partial document before the error.  The map layer list may be incomplete.", caps.Exception);
			}
		}

		private void UpdateMapServerProps(WMSServerCapabilities caps)
		{
			SetProperty(ref this.wmsVersion, caps.ProtocolVersion, nameof(ProtocolVersion));
			if (!String.IsNullOrWhiteSpace(caps.GetMapHRef))
			{
				if ((getMapUri == null) || (!getMapUri.ToString().Equals(caps.GetMapHRef, StringComparison.InvariantCultureIgnoreCase)))
				{
					try
					{
						Uri u = new Uri(caps.GetMapHRef);
						// GetHostEntry throws for an unresolvable host, so a bad GetMap URL keeps
						// the previous one.
						if (System.Net.Dns.GetHostEntry(u.Host) != null) // will throw an exception if the host can not be resolved
						{
							GetMapUri = u;
						}
					}
					catch (Exception)
					{
						GLog.LogInfo("Capabilities document has invalid URL ({0}) in GetMap entry.  Ignoring it.", caps.GetMapHRef);
					}
				}
			}
			DescDictionary[KEYWORDS_KEY] = String.Join(", ", caps.Keywords);
			DescDictionary[DESCRIPTION_KEY] = caps.Abstract;
			DescDictionary[FEES_KEY] = caps.Fees;
			DescDictionary[ACCESS_KEY] = caps.AccessConstraints;
			maxLayersPerRequest = caps.LayerLimit;
			this.maxImageRequestSize.Width = (int)caps.MaxWidth;
			this.maxImageRequestSize.Height = (int)caps.MaxHeight;
			OnPropertyChanged(nameof(MaxImageRequestSize));
			outputFormats.Clear();
			outputFormats.AddRange(caps.GlobalOutputFormats);
			OnPropertyChanged(nameof(OutputFormats));
			// coverage info maps CRS shared by the root to all children in a case insensitive manner.
			WMSLayerInfo li = caps.DataSets.First() as WMSLayerInfo;
			if (li != null)
			{
				if (li.GeoBounds != null)
				{
					SetProperty(ref this.coverageInfo, new MapCoverageInfo(li.GeoBounds, li.DataSRS, li.CRSBounds), nameof(MapCoverage));
				}
			}
		}

		public bool IsFavoriteLayer(WMSMapLayer l)
		{
			// An empty favourite set means all data layers count as favourites. A null set means
			// none do.
			return (l.DataType != MapDataType.NONE) && (favoriteLayers != null) && ((favoriteLayers.Count == 0) || (favoriteLayers.Contains(l.Name)));
		}

		private void UpdateFavorites()
		{
			if (this.IsFavorite)
			{
				// Only the first time: every data layer is marked as a favourite through its
				// setter, which adds its name back into the set.
				if (favoriteLayers == null)
				{
					favoriteLayers = new HashSet<string>();
					foreach (MapContainer con in this.Children.Flatten(t => t.Children))
					{
						if (con.DataType != MapDataType.NONE)
						{
							con.IsFavorite = true;
						}
					}
				}
			}
			else
			{
				// flatten is computed from IEnumerable on mapcontainer, this is the easy way
				favoriteLayers = null;
				// The set is cleared before the children are touched, so their callbacks find it
				// null and return early.
				foreach (MapContainer con in this.Children.Flatten(t => t.Children))
				{
					con.IsFavorite = false;
				}
			}
		}

		// Called by our child layers when we allow children to set themselves as favorites...
		// then VM-level update when an item is made a favorite...
		public void UpdateFavorites(WMSMapLayer l)
        {
            if (l.IsFavorite)
            {
                AddFavoriteLayer(l);
            }
            else
            {
                RemoveFavoriteLayer(l);
            }
        }

		private void AddFavoriteLayer(WMSMapLayer l)
		{
			this.favoriteLayers = this.favoriteLayers ?? new HashSet<string>(); // if previously server was a favorite but children were not, favoriteLayers could still be null.
			favoriteLayers.Add(l.Name);
			if (!this.IsFavorite)
			{
				// Goes through the setter, but favoriteLayers is already non-null, so the children
				// are not all re-marked.
				IsFavorite = true; // just to keep the UI sane
			}
		}

		private void RemoveFavoriteLayer(WMSMapLayer l)
		{
			if (favoriteLayers == null) { return; }
			favoriteLayers.Remove(l.Name);
			// An empty set would mean "all layers" in IsFavoriteLayer, so when the last favourite
			// is removed the set is reset to null.
			if (favoriteLayers.Count == 0)
			{
				favoriteLayers = null; // keeping the empty list results in ismaplayerfavorite breaking.
			}
		}

		/// <summary>
		/// Instantiate objects for each layer
		/// </summary>
		/// <param name="layer"></param>
		/// <param name="cancelToken"></param>
		/// <returns></returns>
		private void AddLayers(WMSLayerInfo layer, CancellationToken cancelToken)
		{
			List<WMSMapLayer> maplayers = new List<WMSMapLayer>();
			cancelToken.ThrowIfCancellationRequested();
			// A named root is itself requestable, so it becomes the single top-level child.
			if (!String.IsNullOrEmpty(layer.ID))
			{
				// top level has a name... lots of servers do this.
				WMSMapLayer ml = AddOrReplaceLayer(layer);
				maplayers.Add(ml);
				ml.UpdateChildren(layer, this, cancelToken);
			}
			else
			{
				foreach (WMSLayerInfo li in layer.Layers)
				{
					WMSMapLayer ml = AddOrReplaceLayer(li);
					maplayers.Add(ml);
					ml.UpdateChildren(li, this, cancelToken);
					cancelToken.ThrowIfCancellationRequested();
				}
			}
			cancelToken.ThrowIfCancellationRequested();
			RemoveOldLayers(maplayers);
		}

		/// <summary>
		/// Adds top-level layers to the server
		/// </summary>
		/// <param name="props"></param>
		/// <returns></returns>
		private WMSMapLayer AddOrReplaceLayer(WMSLayerInfo props)
		{
			// Top-level children are matched by both Name and Title. Duplicate pairs make
			// SingleOrDefault throw.
			WMSMapLayer layer = ChildContainers.Where(child => (child as WMSMapLayer).Name == props.ID && (child as WMSMapLayer).KeyTitle == props.Title).Select(child => child as WMSMapLayer).SingleOrDefault();
			if (layer != null)
			{
				layer.UpdateProps(props);
				return layer;
			}
			WMSMapLayer newlayer = new WMSMapLayer(props, this);
			AddChildContainer(newlayer);
			return newlayer;
		}

		// better (but slower) than checking in loop...
		private void RemoveOldLayers(IList<WMSMapLayer> keepers)
		{
			ChildContainers.RemoveAll(item => !keepers.Contains(item));
		}

		private readonly RemoteServerInfo remoteServerInfo;
		private MMRVersion wmsVersion;
		// we interact with this guy multiple times per server... 
		private uint maxLayersPerRequest;
		private Uri getMapUri = null;

		private ISet<string> favoriteLayers = null; // favorite layers is late addition, empty on all workspaces and copies prior to introduction.

		// this might actually replace the starting extent...
		// this can be used to create a basic projection if one is not otherwise defined.
		private Size maxImageRequestSize = Size.Empty;
		// A list of output formats we can ask for.  Compared against system lists.
		private List<string> outputFormats = new List<string>();
		private MapCoverageInfo coverageInfo = MapCoverageInfo.Complete;
		private bool useStrictAxisOrdering = true; // important for WMS 1.3.0.

	}
}
