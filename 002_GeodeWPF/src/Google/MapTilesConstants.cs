/*
 * Holds the default map type, language and region strings as compile-time constants.
 */
namespace GeodeWPF.Google
{
    internal static class MapTilesConstants
    {
        public const string DEFAULT_MAP_TYPE = "satellite";
        public const string DEFAULT_LANGUAGE = "en-US";
        public const string DEFAULT_REGION = "US";
    }
}
