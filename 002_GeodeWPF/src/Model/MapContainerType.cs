/*
 * Container kinds with fixed values: category 0, server 1, map layer 2.
 */
namespace GeodeWPF.Model
{
    public enum MapContainerType
    {
        CATEGORY = 0,
        SERVER = 1,
        MAP_LAYER = 2
    }
}
