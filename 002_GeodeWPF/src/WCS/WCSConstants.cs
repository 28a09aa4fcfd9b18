/*
 * Holds the string names and values for WCS requests: the query parameter names, the WCS service
 * name, the capabilities, describe and coverage request names, and a separate WCSVersion key.
 */
namespace GeodeWPF.WCS
{
    internal static class WCSConstants
    {
        public const string SERVICE_PARAM = "SERVICE";
        public const string REQUEST_PARAM = "REQUEST";
        public const string VERSION_PARAM = "VERSION";
        public const string ACCEPTVERSION_PARAM = "ACCEPTVERSIONS";
        public const string COVERAGEID_PARAM = "COVERAGEID";
        public const string IDENTIFIERS_PARAM = "IDENTIFIERS";
        public const string FORMAT_PARAM = "FORMAT";

        /// <summary>
        /// These are values for the SERVICE and REQUEST parameters above, not parameter names.
        /// </summary>
        public const string WCS_SERVICE_NAME = "WCS";
        public const string CAPABILITIES_REQUEST = "GetCapabilities";
        public const string DESCRIBE_COVERAGE_REQUEST = "DescribeCoverage";
        public const string GET_COVERAGE_REQUEST = "GetCoverage";

        public const string WCS_VER_KEY = "WCSVersion";
    }
}
