/*
 * Picks a version-specific parse helper for a WCS document and holds shared helpers for coordinate
 * text and coordinate reference systems. The CRS helpers reduce a CRS string to an EPSG number,
 * and that number decides whether bounding-box axes are swapped as latitude-first.
 */
namespace GeodeWPF.WCS.XML {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using GeodeWPF.Model;

    internal static class Utils {

        /// <summary>
        /// Versions 1.1.0 to 1.1.3 each hold their own XmlParseUtils_1_1_3 instance, and 2.0.0 and
        /// 2.0.1 likewise share a type. Any version not keyed here, such as 1.2.0, makes Instance
        /// throw.
        /// </summary>
        private static IDictionary<MMRVersion, IParseUtils> instances = new Dictionary<MMRVersion, IParseUtils> {
            { new MMRVersion(1, 0, 0), new XmlParseUtils_1_0_0() },
            { new MMRVersion(1, 1, 0), new XmlParseUtils_1_1_3() },
            { new MMRVersion(1, 1, 1), new XmlParseUtils_1_1_3() },
            { new MMRVersion(1, 1, 2), new XmlParseUtils_1_1_3() },
            { new MMRVersion(1, 1, 3), new XmlParseUtils_1_1_3() },
            { new MMRVersion(2, 0, 0), new XmlParseUtils_2_0_1() },
            { new MMRVersion(2, 0, 1), new XmlParseUtils_2_0_1() },
        };

        public static IParseUtils Instance(MMRVersion version) {
            IParseUtils instance;
            if (!instances.TryGetValue(version, out instance))
                throw new NotSupportedException($"WCS version {version} is not supported at this time.");

            return instance;
        }

        public static bool IsSupportedVersion(MMRVersion version) {
            return instances.ContainsKey(version);
        }

        /// <summary>
        /// List the versions we know about, starting with the most recent.
        /// </summary>
        /// <returns>A list of supported versions.</returns>
        public static ICollection<MMRVersion> GetSupportedVersions() {
            var r = new List<MMRVersion>(instances.Keys);
            r.Sort((a, b) => b.CompareTo(a));
            return r;
        }
    }

    internal static class CommonUtils {

        public static string StringsToLines<T>(this IEnumerable<T> strings) {
            // A null sequence yields null rather than an empty string.
            return strings == null ? null : string.Join("\n", strings);
        }

        public static Tuple<double, double> CoordStringToValues(string coords) {
            // Split() breaks on any whitespace, and dropping the empty entries collapses runs of
            // it, so "  10.5   20 " gives 10.5 and 20. Fewer than two tokens throws, and any
            // tokens after the second are ignored.
            var pool = coords.Split().Where(x => !string.IsNullOrEmpty(x)).ToArray();

            return Tuple.Create(double.Parse(pool[0], CultureInfo.InvariantCulture), double.Parse(pool[1], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Normalizes the bounding box per the requirements of the CRS.
        /// When the EPSG code is 4326, we swap the x and y coordinates because that CRS calls for latitude listed first.
        /// Any cases where the minima are greater than the maxima are swapped.
        /// </summary>
        public static void NormalizeBoundsForCRS(string crs, ref double minx, ref double miny, ref double maxx, ref double maxy) {
            if (IsEPSGCode(crs, 4326)) {
                // Example: EPSG 4326 with minx=40 and miny=-105 becomes minx=-105 and miny=40,
                // which puts longitude in x.
                Swap(ref minx, ref miny);
                Swap(ref maxx, ref maxy);
            }
            if (minx > maxx)
                Swap(ref minx, ref maxx);
            if (miny > maxy)
                Swap(ref miny, ref maxy);
        }

        /// <summary>
        /// CRS strings that yield no code (-1) also count as x/y.
        /// </summary>
        public static bool CRSIsXY(string crs) {
            return !IsEPSGCode(crs, 4326);
        }

        public static bool IsEPSGCode(string crs, int code) {
           return GetEPSGCode(crs) == code;
        }
        
        public static int GetEPSGCode(string crs) {
            crs = crs.ToLower();
            // -1 means no code was found; a bare "epsg:4326" matches neither branch below and
            // stays -1.
            int epsg = -1;
            if (Uri.IsWellFormedUriString(crs, UriKind.Absolute) && crs.Contains("/epsg/")) {
                if (!int.TryParse(new Uri(crs).Segments.Last(), NumberStyles.Integer, CultureInfo.InvariantCulture, out epsg)) {
                    return -1;
                }
            }
            // Example: "urn:ogc:def:crs:epsg::4326" ends in "4326", while a non-numeric tail such
            // as "crs84" returns -1.
            if (crs.StartsWith("urn:")) {
                // Either <authority>:<code> or <version>:<authority>:<code>
                var parts = crs.Split(':');
                if (!int.TryParse(parts[parts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out epsg)) {
                    return -1;
                }
            }
            return epsg;
        }
        
        private static void Swap<T>(ref T a, ref T b) {
            var t = a;
            a = b;
            b = t;
        }
    }
}
