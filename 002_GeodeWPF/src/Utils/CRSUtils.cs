using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using GeodeWPFInterop.CoordLib;

namespace GeodeWPF.Utils
{
  public static class CRSUtils
  {
    // latlon first then lonlat axis
    private static string[] PreferredCRSPatterns = new string[] {
      @"(?i)EPSG:4326$",
      @"(?i)urn:ogc:def:crs:epsg:[^:]*:4326$",
      @"(?i)http://www.opengis.net/def/crs/epsg/[^/]/4326$",
      @"(?i)CRS:84$",
      @"(?i)urn:ogc:def:crs:OGC:[^:]*:84"
    };

    /// <summary>
    /// Returns null when native is null or unsupported and no available entry matches a pattern or
    /// is supported.
    /// </summary>
    public static string GetPreferredCRS(ICollection<string> available, string native=null)
    {
      // check for preffered crs among available ones
      // XXX We have to check for both native and supported by CoordLib because of a bug in CoordLib/CRSHelper 
      //  find  would sometimes return null even for well-known/supported crs e.g. "EPSG:4326"
      if (native != null && CoordConverter.IsSupportedCRS(native))
        return native;

      foreach (string pattern in PreferredCRSPatterns) {
        // Pattern order sets priority: the first pattern that matches any entry wins, whatever
        // that entry's position in available.
        string selected = available.FirstOrDefault(s => Regex.IsMatch(s, pattern));
        if (selected != null)
          return selected;
      }

      // Is native supported?
      if (native != null && CoordConverter.IsSupportedCRS(native))
        return native;

      // otherwise just return some supported coordsys
      return available.FirstOrDefault(s => CoordConverter.IsSupportedCRS(s));
    }
  }
}
