/*
 * Map source protocols; UNKNOWN is first, so it is the default value.
 */
namespace GeodeWPF.Model
{
    public enum RemoteProtocol
    {
        UNKNOWN,
        LOCAL,
        WMS,
        OSM,
        WCS,
        WFS,
        XYZ,
        GoogleMapTiles
    }
}
