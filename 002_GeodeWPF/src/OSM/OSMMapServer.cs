/*
 * Represents a remote image tile server as a map container that is built from a stored parameter
 * set and kept in sync with later ones. The constructor requires the "url" parameter, derives
 * server ids from it, and reads the zoom range, y-axis direction and connection limit, using
 * defaults where they are absent. GetPersistentParameters writes the same five names back as
 * strings. UpdateFromData re-reads them, notifies only for values that changed, and clears the
 * children when the URL changes. Children cannot be added or loaded here, and the bounds come from
 * one static coverage shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeodeWPF.Model;

namespace GeodeWPF.OSM {
    [Serializable]
    public class OSMMapServer : MapContainer, IServerIdsProvider {
        private RemoteServerInfo remoteServerInfo;
        /// <summary>
        /// Starts empty but is replaced in the constructor with the ids parsed from the URL.
        /// </summary>
        ICollection<string> serverIds = new List<string>();

        private int minZoomLevel = DEFAULT_MIN_ZOOM_LEVEL;
        private int maxZoomLevel = DEFAULT_MAX_ZOOM_LEVEL;

        private int maxParallelConnections;
        private bool yAxisBottomUp;

        private readonly RemoteProtocol remoteProtocol;

        public OSMMapServer(PersistentMapContainer pmc, RemoteProtocol rp) : base(pmc) {
            remoteServerInfo = new RemoteServerInfo();
            // LINQ Single throws if "url" is missing or appears more than once, so such a
            // parameter set cannot build a server.
            remoteServerInfo.URI = pmc.Parameters.Single(kvp => kvp.Name == "url").Value;
            serverIds = OSMUtils.GetServerIdsFromUri(remoteServerInfo.URI);

            SetMinZoomLevel(pmc);
            SetMaxZoomLevel(pmc);

            yAxisBottomUp = GetPMCYAxisBottomUpValue(pmc);
            maxParallelConnections = GetPMCMaxParallelConnectionsValue(pmc);

            remoteProtocol = rp;
        }

        private static int GetPMCMaxParallelConnectionsValue(PersistentMapContainer pmc) {
            // Falls back to 4 when the parameter is absent.
            return pmc.GetParameterValue<int>("max_parallel_conn", 4);
        }

        /// <summary>
        /// Uses the same names the constructor and UpdateFromData read, so saving and reloading
        /// restores these settings; the bool is written through ToString.
        /// </summary>
        protected override ICollection<PersistentMapParam> GetPersistentParameters() {
            return new List<PersistentMapParam> {
                new PersistentMapParam("url", remoteServerInfo.URI),
                new PersistentMapParam("min_zoom", minZoomLevel.ToString()),
                new PersistentMapParam("max_zoom", maxZoomLevel.ToString()),
                new PersistentMapParam("y_axis_bottom_up", yAxisBottomUp.ToString()),
                new PersistentMapParam("max_parallel_conn", maxParallelConnections.ToString())
            };
        }

        protected override void UpdateFromData(PersistentMapContainer pmc) {
            string uri = pmc.GetParameterValue<string>("url", null);
            // A null result means the parameter is absent, so the current URL is kept. The
            // comparison ignores case, so a URL that differs only in letter case leaves the ids
            // and children untouched.
            if (uri != null && !remoteServerInfo.URI.Equals(uri, StringComparison.InvariantCultureIgnoreCase)) {
                remoteServerInfo.URI = uri;
                serverIds = OSMUtils.GetServerIdsFromUri(remoteServerInfo.URI);
                OnPropertyChanged("RemoteServerInfo");
                ChildContainers.Clear(); // Changed URI would invalidate old caches, so remove children.
            }

            // The setter always assigns but reports a change only when the value differs. An
            // absent "min_zoom" resets the level to the default rather than keeping the current
            // one.
            if (SetMinZoomLevel(pmc))
                OnPropertyChanged("MinRecommendedZoomLevel");

            if (SetMaxZoomLevel(pmc))
                OnPropertyChanged("MaxRecommendedZoomLevel");

            // Assigning through the properties, not the fields, raises change notifications only
            // when the value actually differs.
            YAxisIsBottomUp = GetPMCYAxisBottomUpValue(pmc);
            MaxParallelConnections = GetPMCMaxParallelConnectionsValue(pmc);
        }

        private static bool GetPMCYAxisBottomUpValue(PersistentMapContainer pmc) {
            return pmc.GetParameterValue<bool>("y_axis_bottom_up", false);
        }

        public override double MinRecommendedZoomLevel {
            get { return minZoomLevel; }
        }

        public override double MaxRecommendedZoomLevel {
            get { return maxZoomLevel; }
        }

        public int MaxParallelConnections {
            get { return maxParallelConnections; }
            set {
                if (maxParallelConnections != value) {
                    maxParallelConnections = value;
                    OnPropertyChanged("MaxParallelConnections");
                }
            }
        }

        public bool YAxisIsBottomUp {
            get { return yAxisBottomUp; }
            set {
                if (yAxisBottomUp != value) {
                    yAxisBottomUp = value;
                    OnPropertyChanged("YAxisIsBottomUp");
                }
            }
        }

        public override MapContainerType ContainerType {
            get { return MapContainerType.SERVER; }
        }

        public override MapDataType DataType {
            get { return MapDataType.IMAGE; }
        }

        public override RemoteServerInfo RemoteServerInfo {
            get { return remoteServerInfo; }
        }

        public override RemoteProtocol Protocol { get { return remoteProtocol; } }

        public override LatLonBounds GeoBounds {
            get { return OSM_Coverage.Bounds; }
        }

        public override bool CanModifyChildren {
            get { return false; }
        }

        /// <summary>
        /// Always throws, which matches CanModifyChildren returning false.
        /// </summary>
        protected override void ValidateChildForAdd(MapContainer child) {
            throw new InvalidOperationException("Unable to modify children of this container through the public interface.");
        }

        public override bool CanLoadChildren {
            get { return false; }
        }

        public ICollection<string> ServerIds {
            get { return serverIds; }
        }

        private bool SetMinZoomLevel(PersistentMapContainer pmc) {
            int newMinLevel = pmc.GetParameterValue<int>("min_zoom", DEFAULT_MIN_ZOOM_LEVEL);
            bool changed = newMinLevel != minZoomLevel;
            minZoomLevel = newMinLevel;
            return changed;
        }

        private bool SetMaxZoomLevel(PersistentMapContainer pmc) {
            int newMaxLevel = pmc.GetParameterValue<int>("max_zoom", DEFAULT_MAX_ZOOM_LEVEL);
            bool changed = newMaxLevel != maxZoomLevel;
            maxZoomLevel = newMaxLevel;
            return changed;
        }

        /// <summary>
        /// Public, static and non-readonly, so every instance returns this one object from
        /// GeoBounds. The bounds span ±180 and ±85, with empty name and CRS-bounds arrays.
        /// </summary>
        public static MapCoverageInfo OSM_Coverage = new MapCoverageInfo(
            new LatLonBounds(-180.0, 180.0, 85.0, -85.0), // According to http://wiki.openstreetmap.org/wiki/Slippy_Map#Global_Coverage
            new string[0], new MapCRSBounds[0]);
    }
}
