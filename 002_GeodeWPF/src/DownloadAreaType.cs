/*
 * Download area choices: the entire map, a point with a radius, or extents.
 */
namespace GeodeWPF
{
    public enum DownloadAreaType
    {
        ENTIRE,
        POINTRADIUS,
        EXTENTS
    }
}
