/*
 * Defines a map preview surface where tile layers, fixed images, fixed polylines and fixed points
 * each get add, remove and remove-all calls. It also exposes extents providers for the viewport
 * and the selection, settable attribution providers for both, a remote server info provider, and
 * the tile getter used for downloads.
 */
using GeodeWPF.Utils;
using GeodeWPF.Model;
using MapControl;

namespace GeodeWPF.Common
{
    public interface IMapPreviewer
    {
        void AddTileLayer(TileLayer layer);
        void RemoveTileLayer(TileLayer layer);
        void RemoveAllTileLayers();

        void AddFixedImage(FixedMapImage image);
        void RemoveFixedImage(FixedMapImage image);
        void RemoveAllFixedImages();

        void AddFixedLine(FixedMapPolyline line);
        void RemoveFixedLine(FixedMapPolyline line);
        void RemoveAllFixedLines();

        void AddFixedPoint(FixedMapPoint point);
        void RemoveFixedPoint(FixedMapPoint point);
        void RemoveAllFixedPoints();

        IMapExtentsProvider ViewportExtentsProvider { get; }
        IMapExtentsProvider SelectionExtentsProvider { get; }
        IAttributionProvider ViewportAttributionProvider { get; set; }
        IAttributionProvider SelectionAttributionProvider { get; set; }
        IRemoteServerInfoProvider RemoteServerInfoProvider { get; set; }
        IGeodeTileGetter DownloadTileGetter { get; set; }
    }
}
