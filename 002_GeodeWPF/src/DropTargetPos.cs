/*
 * Drop target positions: none, above, or below.
 */
namespace GeodeWPF
{
    public enum DropTargetPos
    {
        NONE,
        ABOVE,
        BELOW
    }
}
