/*
 * Extends server info with WCS DescribeCoverage and GetCoverage URLs, the supported interpolation
 * methods (empty by default) and a scaling flag.
 */
using GeodeWPF.Model;
using System.Collections.Generic;

namespace GeodeWPF.WCS
{
    class WCSServerCapabilities : MapServerInfo
    {
        public string DescribeCoverageUrl { get; set; }
        public string GetCoverageUrl { get; set; }
        public List<string> SupportedInterpolation { get; set; } = new List<string>();
        public bool Scaling { get; set; }
    }
}
