/*
 * Map drag behaviors: none, pan, or extents.
 */
namespace GeodeWPF.Utils
{
    public enum MapDragBehavior
    {
        NONE,
        PAN,
        EXTENTS
    }
}
