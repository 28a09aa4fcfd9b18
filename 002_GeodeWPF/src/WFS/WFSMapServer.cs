/*
 * Models one WFS server as a map container whose children are WFSMapLayer objects, one created per
 * feature the server advertises. It is built either from a title and connection details or from a
 * persisted container, and GetPersistentParameters writes back the URL, the negotiated and
 * preferred versions, the GetFeature URI and the favorite feature IDs. LoadChildren fetches
 * capabilities with the preferred version, then UpdateProperties stores the negotiated version,
 * GetFeature endpoint and description text before UpdateFeatures merges the advertised features
 * into the children. IsFavoriteFeature and UpdateFavorites keep the favoriteFeatures set in step
 * with each layer's IsFavorite flag, and that set is what gets persisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Net.Http;
using System.Threading;
using System.Web;
using GeodeWPF.Utils;
using GeodeWPF.Model;

namespace GeodeWPF.WFS
{
    /// <summary>
    /// Map container representing a WFS server.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1600:ElementsMustBeDocumented",
        Justification = "Elements are self-documenting. (WFS implementation documentation exists in the interface)")]
    [Serializable]
    public class WFSMapServer : WFSMapContainer, IWFSMapLayerOwner
    {
        /// <summary>
        /// Parameter name under which the GetFeature endpoint is saved and later restored by the
        /// persistence constructor.
        /// </summary>
        private const string GET_FEATURE_REQUEST_URI_KEY = "GetFeatureUri";
        /// <summary>
        /// Parameter name written once per favorite feature ID, so a saved container can hold
        /// several parameters with this same name.
        /// </summary>
        private const string FAVORITE_KEY = "FavoriteFeature";

        /// <summary>
        /// Get/set the actual GetCapabilities URI after redirects.
        /// </summary>
        public System.Uri GetCapsFeatureURI { get; set; }

        /// <summary>
        /// Version reported by the server's capabilities; null until capabilities are loaded or
        /// restored, and reset to null when the server URL changes.
        /// </summary>
        private MMRVersion wfsVersion;
        /// <summary>
        /// Version asked for when fetching capabilities; null lets the server pick.
        /// </summary>
        private MMRVersion prefVersion;
        /// <summary>
        /// IDs of layers marked favorite; readonly, but the persistence constructor still replaces
        /// it with a set built from saved values.
        /// </summary>
        private readonly ISet<string> favoriteFeatures = new HashSet<string>();

        public WFSMapServer(string title, RemoteServerInfo rsi) : base(title)
        {
            // Stores a new RemoteServerInfo instance built from rsi rather than the caller's
            // object itself.
            RemoteServerInfo = new RemoteServerInfo(rsi);
        }

        public WFSMapServer(PersistentMapContainer pmc) : base(pmc)
        {
            RemoteServerInfo = new RemoteServerInfo(pmc.GetParameterValue<string>("url"));
            this.wfsVersion = pmc.GetMMRVersion("WFSVersion");
            this.prefVersion = pmc.GetMMRVersion("pref_proto_ver");
            // A missing key yields null, so GetFeatureURI falls back to the server URL until
            // capabilities are loaded.
            GetCapsFeatureURI = pmc.GetParameterValueAs(GET_FEATURE_REQUEST_URI_KEY, s => new Uri(s), null);

            // Favorites are saved as repeated FAVORITE_KEY parameters, so every matching entry is
            // collected.
            var oldFavs = pmc.Parameters.Where(kvp => kvp.Name == FAVORITE_KEY).Select(kvp => kvp.Value).ToList();
            if (oldFavs.Count > 0 || this.IsFavorite)
            {
                favoriteFeatures = new HashSet<string>(oldFavs);
            }

            // Each saved child becomes a WFSMapLayer owned by this server, restoring the layer
            // tree without contacting the server.
            foreach (PersistentMapContainer child in pmc.Children)
            {
                WFSMapLayer layer = new WFSMapLayer(child, this);
                AddChildContainer(layer);
            }
        }

        /// <summary>
        /// The URL is always written; versions and the GetFeature URI go through AddOptionalParam.
        /// GetFeatureURI is saved rather than GetCapsFeatureURI, so without a capabilities endpoint
        /// the server URL is stored under that key.
        /// </summary>
        protected override ICollection<PersistentMapParam> GetPersistentParameters()
        {
            var parms = new List<PersistentMapParam>();
            parms.AddParam("url", RemoteServerInfo.URI);
            parms.AddOptionalParam("WFSVersion", wfsVersion?.ToString());
            parms.AddOptionalParam("pref_proto_ver", prefVersion?.ToString());
            parms.AddOptionalParam(GET_FEATURE_REQUEST_URI_KEY, GetFeatureURI?.ToString());
            if (favoriteFeatures != null)
            {
                foreach (string uri in favoriteFeatures)
                {
                    parms.AddParam(FAVORITE_KEY, uri);
                }
            }
            return parms;
        }

        /// <summary>
        /// Versions are re-read from pmc first; if the URL differs ignoring case, the negotiated
        /// version and GetFeature endpoint are discarded, bindings are notified and all children
        /// are cleared so they must be reloaded from the new server.
        /// </summary>
        protected override void UpdateFromData(PersistentMapContainer pmc)
        {
            base.UpdateFromData(pmc);
            string uri = pmc.GetParameterValue<string>("url", null);
            this.wfsVersion = pmc.GetMMRVersion("WFSVersion");
            this.prefVersion = pmc.GetMMRVersion("pref_proto_ver");
            if (uri != null && !RemoteServerInfo.URI.Equals(uri, StringComparison.InvariantCultureIgnoreCase))
            {
                RemoteServerInfo.URI = uri;
                this.wfsVersion = null;
                GetCapsFeatureURI = null;
                OnPropertyChanged(nameof(RemoteServerInfo));
                OnPropertyChanged(nameof(ProtocolVersion));
                OnPropertyChanged(nameof(GetFeatureURI));
                ChildContainers.Clear();
            }
        }

        public override MapContainerType ContainerType => MapContainerType.SERVER;

        public override MapDataType DataType => MapDataType.NONE;

        public override RemoteServerInfo RemoteServerInfo { get; }

        /// <inheritdoc />
        public override string ProtocolVersion => WFSVersion?.ToString() ?? "Unknown";

        /// <inheritdoc />
        public override bool CanLoadChildren => true;

        /// <inheritdoc />
        /// <remarks>Only valid after GetCaps has been requested and processed.</remarks>
        public MMRVersion WFSVersion => wfsVersion;

        /// <inheritdoc />
        /// <remarks>Only valid after GetCaps has been requested and processed.</remarks>
        public MMRVersion PreferredWFSVersion => prefVersion;

        /// <summary>
        /// Falls back to the configured server URL when capabilities supplied no absolute
        /// GetFeature URL.
        /// </summary>
        public Uri GetFeatureURI => GetCapsFeatureURI ?? new Uri(RemoteServerInfo.URI);

        /// <summary>
        /// Order matters: capabilities first, then server properties, then the layer merge, with
        /// cancellation checked between steps. When the server is a favorite, IDs of favorite
        /// children are added to the set; nothing is removed here.
        /// </summary>
        public override void LoadChildren(CancellationToken cancelToken)
        {
            var serverInfo = WFSUtils.GetServerCapabilities(RemoteServerInfo, PreferredWFSVersion, cancelToken);
            cancelToken.ThrowIfCancellationRequested();
            UpdateProperties(serverInfo);
            UpdateFeatures(serverInfo.DataSets, cancelToken);
            cancelToken.ThrowIfCancellationRequested();
            if (IsFavorite)
            {
                foreach (WFSMapLayer layer in Children)
                {
                    if (layer.IsFavorite)
                    {
                        favoriteFeatures.Add(layer.ID);
                    }
                }
            }
        }

        private void UpdateProperties(WFSServiceCapabilities caps)
        {
            // Passes the ProtocolVersion name because ProtocolVersion is the displayed string
            // derived from wfsVersion.
            SetProperty(ref wfsVersion, caps.ProtocolVersion, nameof(ProtocolVersion));
            // A relative or malformed URL gives null, which makes GetFeatureURI use the server
            // URL.
            GetCapsFeatureURI = Uri.IsWellFormedUriString(caps.GetFeatureURL, UriKind.Absolute) ? new Uri(caps.GetFeatureURL) : null;
            DescDictionary[ONLINE_TITLE_KEY] = caps.Title;
            // Keywords are flattened for display, e.g. ["roads", "rivers"] becomes "roads,
            // rivers".
            DescDictionary[KEYWORDS_KEY] = string.Join(", ", caps.Keywords);
            DescDictionary[DESCRIPTION_KEY] = caps.Abstract;
            DescDictionary[FEES_KEY] = caps.Fees;
            DescDictionary[ACCESS_KEY] = caps.AccessConstraints;
        }

        /// <summary>
        /// Merges capabilities into the child layers: existing layers are updated in place by ID,
        /// new ones appended in server order, and layers whose ID is not supported are removed at
        /// the end.
        /// </summary>
        private void UpdateFeatures(ICollection<MapDataSetInfo> contents, CancellationToken cancelToken)
        {
            var supported = contents.Where(f => WFSUtils.IsSupportedFeature(f as WFSFeature)).Select(f => f.ID).ToList();
            if (supported.Count == 0)
            {
                // Thrown before any child is touched, so the existing layers stay as they were.
                throw new NotSupportedException("This server does not contain any supported features");
            }

            // Add new layers, preserving order
            foreach (MapDataSetInfo info in contents)
            {
                WFSFeature feature = info as WFSFeature;
                // Matches by ID; SingleOrDefault throws if two children share one ID.
                WFSMapLayer container = ChildContainers.SingleOrDefault(f => (f as WFSMapLayer)?.ID == feature.ID) as WFSMapLayer;
                if (container != null)
                {
                    container.UpdateProperties(feature);
                }
                else
                {
                    WFSMapLayer layer = new WFSMapLayer(feature, this);
                    AddChildContainer(layer);
                }
                cancelToken.ThrowIfCancellationRequested();
            }

            // Remove unsupported layers
            ChildContainers.RemoveAll(item => !supported.Contains((item as WFSMapLayer).ID));
        }

        /// <summary>
        /// Looks only at the stored ID set, not at the layer's own flag.
        /// </summary>
        public bool IsFavoriteFeature(WFSMapLayer layer) => favoriteFeatures.Contains(layer.ID);

        /// <summary>
        /// Adds or removes the layer's ID according to its current IsFavorite flag, so repeated
        /// calls with the same state change nothing.
        /// </summary>
        public void UpdateFavorites(WFSMapLayer layer)
        {
            if (layer.IsFavorite)
            {
                favoriteFeatures.Add(layer.ID);
            }
            else
            {
                favoriteFeatures.Remove(layer.ID);
            }
        }
    }
}
