/*
 * Holds a WFS server's capabilities together with its GetFeature request URL.
 */
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.WFS {
    public class WFSServiceCapabilities : MapServerInfo
    {
        public string GetFeatureURL { get; set; }
    }
}
