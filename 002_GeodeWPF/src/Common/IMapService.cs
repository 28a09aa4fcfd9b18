using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GeodeWPF.Common
{
    // convention: upper-left of the image is 0,0, north is up.
    // lower-left is 0,n.
    public interface IMapService
    {
        // Returns a container for this service
        MapContainer CreateServer(PersistentMapContainer pmc);

        // Download the whole of a fixed image.
        System.Windows.Media.Imaging.BitmapSource DownloadFixedImage(
            MapInfo map,
            CancellationToken cancelToken,
            IProgress<Tuple<double,string>> progress);
        // Download an image of the requested size for the requested area. Not all map servers
        // support high resolution quality.
        InteropCachedBitmap DownloadImage(MapInfo map, LatLonBounds downloadArea, System.Drawing.Size downloadSize,
            CancellationToken cancelToken, IProgress<Tuple<double,string>> progress);
        // download legend image
        System.Windows.Media.Imaging.BitmapSource DownloadLegendImage(MapInfo map, MapLegendInfo legend,
            CancellationToken cancelToken, IProgress<Tuple<double,string>> progress);
        // Download a 3D elevation raster
        GeodeLattice DownloadDEM(MapInfo map, LatLonBounds downloadArea, System.Drawing.Size? downloadSize,
            CancellationToken cancelToken, IProgress<Tuple<double,string>> progress);
        // Download a 3D vector drawing
        // Not all map servers support vectors.
        GeodeWPF.Model.GeodeVectorDrawing DownloadVector(MapInfo map, LatLonBounds downloadArea,
            CancellationToken cancelToken, IProgress <Tuple<double, string>> progress);

        /// <summary>
        /// Gives the controller that drives the interactive preview of this map.
        /// </summary>
        MapPreviewController GetPreviewController(MapInfo map, IMapPreviewer previewer);

        // get extra server properties
        IList<ServerProperty> GetServerProperties(RemoteServerInfo rsi, IDictionary<string,object> parameters, CancellationToken cancelToken);
        // validate and fix up the given URI into something we can use for parsing
        string ValidateAndFixServerURI(string uri);
        // return list of supported protocol versions
        IList<String> GetSupportedProtocolVersions();

        // return supported map data types
        ISet<MapDataType> GetImpliedMapDataTypes();
    }
}
