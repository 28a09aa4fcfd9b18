/*
 * Provides helpers for OSM-style tile URI templates and tile arithmetic. A template may contain a
 * server placeholder such as "{s[a-c]}"; GetServerIdsFromUri expands it into a list of IDs, and
 * GetTileUri replaces it with one chosen ID and fills in x, y, z and quadkey variables.
 * UnhexifyUri decodes %hh escapes everywhere except inside that placeholder. WorldToTilePos turns
 * longitude and latitude into fractional tile coordinates, and GetTileImage builds a tile URI and
 * downloads the image.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF.OSM
{
  /// <summary>Utility functions and constants that deal with OpenStreetMap</summary>
  internal static class OSMUtils
  {
    /// <summary>
    /// Matches "{s[...]}" with an optional leading "$"; group 1 is the text inside the brackets.
    /// </summary>
    private static readonly Regex s_ServerIDPattern = new Regex("\\$?\\{s\\[([^]].*)\\]\\}");
    /// <summary>
    /// Matches "{name}" or "${name}", with optional spaces around the name.
    /// </summary>
    private static readonly Regex s_SimpleVarPattern = new Regex("\\$?\\{\\s*(\\w+)\\s*\\}");

    /// <summary>
    /// For example, "{s[a-c, 1-3, x%41]}" yields a, b, c, 1, 2, 3 and xA. Single IDs are
    /// percent-decoded, but range bounds are not.
    /// </summary>
    public static ICollection<string> GetServerIdsFromUri(string uri)
    {
      Match match = s_ServerIDPattern.Match(uri);
      if (!match.Success)
        return new List<string>(1)
        {
          string.Empty
        };
      if (!match.Groups[1].Success)
        throw new ApplicationException("Invalid server ID specification in URI. No ID values or ranges given.");
      List<string> stringList = new List<string>();
      foreach (string s in match.Groups[1].Value.Split(','))
      {
        string str = s.Trim();
        // An empty entry, as after a trailing comma, names no server.
        if (str.Length == 0)
          continue;
        // The dash search starts at index 1, so "-5" is a single ID while "-5-2" is the range -5
        // to 2. Any other ID with a later dash, such as "tile-1", is read as a range and throws.
        int dash = str.IndexOf('-', 1);
        if (dash > 0)
        {
          string rangeStart = str.Substring(0, dash).TrimEnd();
          string rangeEnd = str.Substring(dash + 1).TrimStart();
          int first;
          if (int.TryParse(rangeStart, out first))
          {
            int last;
            if (!int.TryParse(rangeEnd, out last))
              throw new ApplicationException("Invalid server ID specification in URI. Numeric range end is not numeric.");
            // Reversed ranges are accepted, so "3-1" gives 1, 2, 3.
            if (last < first)
            {
              int swap = first;
              first = last;
              last = swap;
            }
            for (int index = first; index <= last; ++index)
              stringList.Add(index.ToString());
          }
          else
          {
            // A non-numeric start makes this a character range, so each bound must be a single
            // character; "c-a" gives a, b, c.
            if (rangeStart.Length != 1 || rangeEnd.Length != 1)
              throw new ApplicationException("Invalid server ID specification in URI. Character range start or end is not a single character.");
            char firstChar = rangeStart[0];
            char lastChar = rangeEnd[0];
            if (lastChar < firstChar)
            {
              char swap = firstChar;
              firstChar = lastChar;
              lastChar = swap;
            }
            for (char ch = firstChar; ch <= lastChar; ++ch)
              stringList.Add(ch.ToString());
          }
        }
        else
          stringList.Add(UnhexifyString(str));
      }
      return stringList;
    }

    private static string UnhexifyString(string id)
    {
      StringBuilder stringBuilder = new StringBuilder(id.Length);
      int index = 0;
      while (index < id.Length)
      {
        // Only "%" followed by two hex digits is decoded, so "%41" becomes "A" while "%4z" is
        // copied unchanged.
        if (Uri.IsHexEncoding(id, index))
          stringBuilder.Append(Uri.HexUnescape(id, ref index));
        else
          stringBuilder.Append(id[index++]);
      }
      return stringBuilder.ToString();
    }

    /// <summary>
    /// The placeholder is kept verbatim, leaving its ID list to be decoded later by
    /// GetServerIdsFromUri; only the first placeholder is preserved.
    /// </summary>
    public static string UnhexifyUri(string uri)
    {
      string str = string.Empty;
      Match match = s_ServerIDPattern.Match(uri);
      if (match.Success)
      {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(UnhexifyString(uri.Substring(0, match.Index)));
        stringBuilder.Append(match.Value);
        stringBuilder.Append(UnhexifyString(uri.Substring(match.Index + match.Length)));
        str = stringBuilder.ToString();
      }
      else
        str = UnhexifyString(uri);
      return str;
    }

    public static Point WorldToTilePos(double lon, double lat, int zoom)
    {
      Point point = new Point();
      // Longitude is wrapped into [-180, 180] first; latitude is used as given.
      while (lon > 180.0)
        lon -= 360.0;
      while (lon < -180.0)
        lon += 360.0;
      // Uses the Web Mercator tile formulas; longitude 0 and latitude 0 at zoom 1 give (1, 1), the
      // corner shared by the four tiles.
      point.X = (lon + 180.0) / 360.0 * (1 << zoom);
      point.Y = (1.0 - Math.Log(Math.Tan(LatLonUtils.ToRadians(lat)) + 1.0 / Math.Cos(LatLonUtils.ToRadians(lat))) / Math.PI) / 2.0 * (1 << zoom);
      return point;
    }

    public static BitmapSource GetTileImage(
      RemoteServerInfo rsi,
      string s,
      int z,
      int x,
      int y,
      IProgress<Tuple<double, long>> progress,
      CancellationToken cancelToken,
      RequestCachePolicy cachePolicy = null)
    {
      // A no-op reporter stands in for a null progress, so the download can report progress
      // without a null check.
      if (progress == null)
        progress = new NullProgress<Tuple<double, long>>();
      Uri tileUri = GetTileUri(rsi.URI, s, z, x, y);
      cancelToken.ThrowIfCancellationRequested();
      WebRequest request = GeodeUtils.CreateWebRequest(tileUri, rsi);
      if (cachePolicy != null)
        request.CachePolicy = cachePolicy;
      return GeodeUtils.DownloadImage(request, 10485760L, progress, cancelToken, null);
    }

    public static Uri GetTileUri(string server, string sid, int z, int x, int y)
    {
      // The server placeholder is replaced first; with sid "b", the template
      // "{s[a-c]}/{z}/{x}/{y}.png" at z=3, x=2, y=5 becomes "b/3/2/5.png".
      string str = s_ServerIDPattern.Replace(server, sid);
      string replaced = s_SimpleVarPattern.Replace(str, m =>
      {
        if (m.Groups.Count != 2)
          return m.Value;
        // Variable names are matched case-insensitively, and unrecognised names are left in the
        // text as written.
        switch (m.Groups[1].Value.ToLower())
        {
          case "col":
          case "column":
          case "c":
          case "x":
            return x.ToString();
          case "row":
          case "r":
          case "y":
            return y.ToString();
          case "lev":
          case "level":
          case "z":
            return z.ToString();
          case "qk":
          case "quad":
          case "qkey":
          case "quadkey":
          case "q":
            return CalculateQuadKey(x, y, z);
          default:
            return m.Value;
        }
      });
      // When no variable was substituted, "/z/x/y.png" is appended instead; either way the text
      // must form an absolute Uri, or the constructor throws.
      if (replaced != str)
        return new Uri(replaced);
      StringBuilder stringBuilder = new StringBuilder(str);
      stringBuilder.Append("/").Append(z.ToString());
      stringBuilder.Append("/").Append(x.ToString());
      stringBuilder.Append("/").Append(y.ToString()).Append(".png");
      return new Uri(stringBuilder.ToString());
    }

    /// <summary>
    /// Builds the quadkey from the highest bit down: the x bit adds 1 and the y bit adds 2. For
    /// x=3, y=1, z=2 the result is "13".
    /// </summary>
    private static string CalculateQuadKey(int x, int y, int z)
    {
      StringBuilder stringBuilder = new StringBuilder();
      for (int level = z; level > 0; --level)
      {
        char ch = '0';
        int mask = 1 << level - 1;
        if ((x & mask) != 0)
          ++ch;
        if ((y & mask) != 0)
        {
          ++ch;
          ++ch;
        }
        stringBuilder.Append(ch);
      }
      return stringBuilder.ToString();
    }
  }
}
