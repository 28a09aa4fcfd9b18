/*
 * Maps a square 360-unit tile grid onto a projected coordinate system: the constructor builds a
 * grid-to-CRS matrix once, and GetTileCRSBounds uses it to turn a tile's x, y and zoom into CRS
 * bounds.
 */
using MapControl;
using System.Windows;
using System.Windows.Media;
using GeodeWPFInterop.CoordLib;
using GeodeWPF.Model;

namespace GeodeWPF.Common;

public abstract class CRSMapTileSource : TileSource
{
    /// <summary>
    /// The Web Mercator world in longitude and latitude; 85.0511287798066 is the Mercator latitude
    /// limit, so this rectangle is the full square world of the 360-unit tile grid.
    /// </summary>
    public static readonly Rect WebMercatorWorld = new Rect(-180, -85.0511287798066, 360, 85.0511287798066 * 2);

    private readonly string CRS;

    protected readonly CoordConverter coordConverter;
    protected readonly Matrix toCRSMatrix;

    protected CRSMapTileSource(string crs) : base(string.Empty)
    {
        CRS = crs;
        coordConverter = CoordConverter.Create("EPSG:4326", CRS, false);
        var conv = coordConverter.Transform(WebMercatorWorld);
        double centerX = (conv.Left + conv.Right) / 2;
        double centerY = (conv.Top + conv.Bottom) / 2;
        // Scales the converted world's width to 360 grid units after centring it on the origin;
        // inverting that CRS-to-grid matrix gives grid-to-CRS.
        double scale = 360 / conv.Width;
        var matrix = Matrix.Identity;
        matrix.Translate(-centerX, -centerY);
        matrix.Scale(scale, scale);
        matrix.Invert();
        toCRSMatrix = matrix;
    }

    public MapCRSBounds GetTileCRSBounds(int x, int y, int zoomLevel)
    {
        double n = 1 << zoomLevel;
        double tileDim = 360d / n;
        double x1 = (x * tileDim) - 180;
        double x2 = ((x + 1) * tileDim) - 180;
        // Rows count down from the top edge at 180; for example, at zoom 1, tile (0,0) spans x
        // -180..0 and y 0..180 before the mapping.
        double y1 = 180 - ((y + 1) * tileDim);
        double y2 = 180 - (y * tileDim);
        var p1 = toCRSMatrix.Transform(new Point(x1, y1));
        var p2 = toCRSMatrix.Transform(new Point(x2, y2));
        return new MapCRSBounds(CRS, p1.X, p2.X, p1.Y, p2.Y);
    }
}
