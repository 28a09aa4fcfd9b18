/*
 * Obtains a Map Tiles API session token, either directly with an API key or through a gateway base
 * URL with no key, and builds viewport and tile URLs that carry the token. Create first looks for
 * a session record in the optional FileCache. A record is reused only if it matches the base URL,
 * key and request settings and a whole-world viewport query against it succeeds. Otherwise a new
 * session is requested, stored with an expiry ten minutes earlier than its own, and returned. Each
 * instance is fixed after construction, and whether a key was given decides every URL's path form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Text;
using System.Web;
using GeodeWPF.Licensing;
using GeodeWPF.Utils;
using GeodeWPF.WebUtils;

namespace GeodeWPF.Google
{
  internal class MapTilesApiSession
  {
    private const string OFFICIAL_BASE_URL = "https://tile.googleapis.com";
    /// <summary>
    /// Every session shares this one cache key, so storing a new session replaces the previous
    /// record.
    /// </summary>
    private static readonly string ObfuscatedSessionCacheKey = Obfuscation.ObfuscateFileNameString("meta$session");
    private const string GATEWAY_SERVER_CONFIG_HEADER_KEY = "DrameLia-MapTiles-SessionConfig";
    /// <summary>
    /// Holds either "&amp;key=" plus the key, ready to append to a query string, or an empty
    /// string; the empty string makes IsGatewayMode true.
    /// </summary>
    private readonly string apiKeyArgument;
    private readonly string baseUrl;
    private readonly DateTime expiryDateTime;
    private readonly string sessionToken;

    public MapTilesApiSession(string baseUrl, string apiKey, MapTilesSessionResponse response)
    {
      if (string.IsNullOrEmpty(baseUrl)) throw new ArgumentNullException(nameof(baseUrl));
      if (response == null) throw new ArgumentNullException(nameof(response));

      this.baseUrl = baseUrl;
      apiKeyArgument = string.IsNullOrEmpty(apiKey) ? "" : "&key=" + apiKey;
      // Expiry must be a whole number of Unix seconds; otherwise long.Parse throws and
      // construction fails.
      expiryDateTime = ParseExpiry(response.Expiry);
      sessionToken = response.SessionToken;
    }

    public static MapTilesApiSession Create(string apiKey,
      MapTilesSessionRequest sessionRequest = null,
      FileCache sessionFileCache = null,
      ILicensingProvider licensingProvider = null)
    {
      // A key is required here, because with an empty key the general overload takes the keyless
      // branch against this fixed endpoint.
      if (string.IsNullOrEmpty(apiKey)) throw new ArgumentException(nameof(apiKey));

      return Create(OFFICIAL_BASE_URL, apiKey, sessionRequest, sessionFileCache, licensingProvider);
    }

    /// <summary>
    /// Contacts Google Maps' API to get a valid session to be used with fetching map tiles.
    /// More info:
    /// <a href="https://developers.google.com/maps/documentation/tile/session_details">Map Tiles API</a>
    /// </summary>
    /// <param name="baseUrl">Official Google Server API or Permitted Gateway</param>
    /// <param name="apiKey">Maybe null if baseUrl is a Permitted Gateway.</param>
    /// <param name="sessionRequest"> Parameters. Maybe null to use default parameters.</param>
    /// <param name="sessionFileCache">Maybe null. Used to save/fetch session info to be used between sessions.</param>
    public static MapTilesApiSession Create(string baseUrl,
      string apiKey = null,
      MapTilesSessionRequest sessionRequest = null,
      FileCache sessionFileCache = null,
      ILicensingProvider licensingProvider = null)
    {
      if (sessionRequest == null) sessionRequest = new MapTilesSessionRequest();
      if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException(nameof(baseUrl));

      // Returns null unless a matching cached session passes its smoke test.
      var session = FetchCachedSession(sessionFileCache, baseUrl, apiKey, sessionRequest);
      if (session == null)
      {
        // `official` is true exactly when apiKey is empty. That case uses the /createGeodeSession
        // path; otherwise the key goes in the /v1/createSession query.
        var official = string.IsNullOrEmpty(apiKey);
        var url = official
          ? baseUrl + "/createGeodeSession"
          : baseUrl + "/v1/createSession?key=" + apiKey;

        var requestPayload = new Dictionary<string, Json>
        {
          {"mapType", Json.Create(sessionRequest.MapType)},
          {"region", Json.Create(sessionRequest.Region)},
          {"language", Json.Create(sessionRequest.Language)}
        };

        // A null or empty LayerTypes list leaves the layerTypes field out of the payload.
        if (sessionRequest.LayerTypes?.Count > 0)
          requestPayload["layerTypes"] = Json.Create(sessionRequest.LayerTypes.Select(Json.Create));

        var requestJson = Json.Create(requestPayload);

        IList<KeyValuePair<string, string>> headers = null;
        // Headers are added only for keyless requests that have a licensing provider. Calling
        // .Result blocks the calling thread until the licensing info is available.
        if (official && licensingProvider != null)
        {
          var token =
            GatewayAuth.CreateToken(licensingProvider.GetLicensingInfoAsync().Result);
          // The compact JSON is sent as UTF-8 Base64 so the session settings fit in a header
          // value.
          var requestJsonEncoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson.ToCompactJsonString()));
          headers = new List<KeyValuePair<string, string>>
          {
            new KeyValuePair<string, string>("DrameLia-GatewayAuth-Token", token),
            new KeyValuePair<string, string>(GATEWAY_SERVER_CONFIG_HEADER_KEY, requestJsonEncoded)
          };
        }

        // Keyless requests are GETs that carry the settings only in headers, while keyed requests
        // POST the JSON body.
        var responseJson = official
          ? Rest.GetJson(new Uri(url), headers)
          : Rest.PostJson(new Uri(url), requestJson, null, headers);
        MapTilesResponse.ThrowIfError(responseJson);

        var response = MapTilesResponse.GetSessionOrThrow(responseJson);

        // The record stores every input, so a later call with a different URL, key or settings
        // won't reuse it.
        CacheSession(sessionFileCache, new CachedSessionInfo
        {
          BaseUrl = baseUrl,
          ApiKey = apiKey,
          Request = sessionRequest,
          Response = response
        });

        session = new MapTilesApiSession(baseUrl, apiKey, response);
      }

      return session;
    }

    private static void CacheSession(FileCache fileCache, CachedSessionInfo sessionInfo)
    {
      try
      {
        // Expiry is set ten minutes before the session's own expiry, so the record is dropped
        // while the token still works. Any failure, including a malformed expiry, is only logged,
        // and Create still returns the session.
        fileCache?.Set(ObfuscatedSessionCacheKey, sessionInfo, new CacheItemPolicy
          {
            AbsoluteExpiration =
              ParseExpiry(sessionInfo.Response.Expiry).AddMinutes(-10),
            Priority = CacheItemPriority.NotRemovable
          }
        );
      }
      catch (Exception)
      {
        GLog.LogInfo("Failed to save cached session: " + sessionInfo.BaseUrl + ".");
      }
    }

    private static MapTilesApiSession FetchCachedSession(FileCache fileCache, string baseUrl, string apiKey,
      MapTilesSessionRequest request)
    {
      // The as-cast yields null for a missing entry or for an entry of another type.
      var cachedSession = fileCache?.Get(ObfuscatedSessionCacheKey) as CachedSessionInfo;
      if (cachedSession != null && cachedSession.MatchesRequest(baseUrl, apiKey, request))
      {
        var session = new MapTilesApiSession(baseUrl, apiKey, cachedSession.Response);
        if (session.SmokeTest()) return session;
      }
      return null;
    }

    private bool SmokeTest()
    {
      try
      {
        // Queries zoom 0 over the whole world (south -90, west -180, north 90, east 180).
        // GetViewport either returns an object or throws, so the catch decides the result.
        return GetViewport(0, -90, -180, 90, 180) != null;
      }
      catch (Exception ex)
      {
        GLog.LogInfo($"Smoke test of cached Map Tiles session failed: {baseUrl}:\n\t{ex}");
      }
      return false;
    }

    private static DateTime ParseExpiry(string expiry)
    {
      return DateTimeOffset.FromUnixTimeSeconds(long.Parse(expiry)).UtcDateTime;
    }

    public bool IsExpired => expiryDateTime <= DateTime.UtcNow;

    public bool IsGatewayMode => string.IsNullOrEmpty(apiKeyArgument);

    /// <summary>
    /// <para>T/F indicating whether the session is still valid TimeSpan hrs from now.</para>
    /// Provides a grace period to work with important sessions.
    /// <para>If applications are able to unexpectedly go idle for longer than the nominal working
    /// life of a session, it is recommended to create a new session.</para>
    /// </summary>
    public bool HasTimeLeft(TimeSpan leastNeeded)
    {
      // With one hour needed and 30 minutes left before expiry, this returns false.
      return expiryDateTime - leastNeeded > DateTime.UtcNow;
    }

    /// <summary>
    /// Get Maximum Zoom Rects within viewable window.
    /// Note: If viewable window spans 180°longitude, clamp the east and west on inner bounds of
    /// models so they don't coincide.
    /// </summary>
    public MapTilesViewport GetViewport(int zoomLevel,
        double south, double west, double north, double east,
        bool careAboutMaxZoomRects = false)
    {
      // Invariant formatting keeps "1.5" from turning into "1,5" in the query string.
      Func<double, string> dblToStr = v => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

      var apiMethodUrl = IsGatewayMode ? "" : "/v1/viewport";
      // Gateway mode yields baseUrl/tile?session=...; keyed mode yields
      // baseUrl/tile/v1/viewport?session=...&key=....
      var uri = new Uri($"{baseUrl}/tile{apiMethodUrl}?session={sessionToken}{apiKeyArgument}&zoom={zoomLevel}&" +
                        $"north={dblToStr(north)}&south={dblToStr(south)}&" +
                        $"east={dblToStr(east)}&west={dblToStr(west)}");

      var json = Rest.GetJson(uri, null);
      var maxZoomRects = new List<MapTilesMaxZoomRect>();
      var viewport = new MapTilesViewport
      {
        Copyright = json["copyright"]?.AsString() ?? throw new Exception("Missing 'copyright'."),
        MaxZoomRects = !careAboutMaxZoomRects ? maxZoomRects : (
          json["maxZoomRects"]?.AsArray()?.Select(item =>
            new MapTilesMaxZoomRect
            {
              MaxZoom = item["maxZoom"]?.AsInt() ?? 0,
              South = item["south"]?.AsDouble() ?? -90,
              East = item["east"]?.AsDouble() ?? 180,
              North = item["north"]?.AsDouble() ?? 90,
              West = item["west"]?.AsDouble() ?? -180
            }
          ).ToList()
        ) ?? maxZoomRects
      };
      return viewport;
    }

    /// <summary>
    /// Get Uri for a specific Map Tile.
    /// </summary>
    public Uri GetTileRequestUri(int x, int y, int z)
    {
      var apiUrlMethodPart = IsGatewayMode ? "" : "v1/";
      // For x 4, y 5, z 3 in gateway mode this gives baseUrl/2dtiles/3/4/5?session=T; keyed mode
      // inserts v1/ and appends &key=.
      return new Uri(
          $"{baseUrl}/{apiUrlMethodPart}2dtiles/{z}/{x}/{y}?session={sessionToken}{apiKeyArgument}");
    }

    /// <summary>
    /// Uri that can be plugged into some mapping control systems that want the
    /// form with x,y,z formatted in the parameters as {x} {y} {z} etc.
    /// </summary>
    public Uri GetXyzTilesFormattedRequestUri()
    {
      var apiUrlMethodPart = IsGatewayMode ? "" : "v1/";
      // {z}, {x} and {y} are literal placeholders that the consuming control fills in.
      return new Uri(
        baseUrl + "/" + apiUrlMethodPart + "2dtiles/{z}/{x}/{y}?session=" + sessionToken + apiKeyArgument);
    }

    /// <summary>
    /// Marked serializable because instances are stored in the file cache.
    /// </summary>
    [Serializable]
    private class CachedSessionInfo
    {
      public string BaseUrl { get; set; }
      public string ApiKey { get; set; }
      public MapTilesSessionRequest Request { get; set; }
      public MapTilesSessionResponse Response { get; set; }

      public bool MatchesRequest(string baseUrl, string apiKey, MapTilesSessionRequest sessionRequest)
      {
        // The URL and settings are compared case-insensitively, while the API key must match
        // exactly.
        return string.Equals(baseUrl, BaseUrl, StringComparison.InvariantCultureIgnoreCase) &&
               string.Equals(apiKey, ApiKey) &&
               string.Equals(Request.MapType, sessionRequest.MapType, StringComparison.InvariantCultureIgnoreCase) &&
               string.Equals(Request.Region, sessionRequest.Region, StringComparison.InvariantCultureIgnoreCase) &&
               string.Equals(Request.Language, sessionRequest.Language, StringComparison.InvariantCultureIgnoreCase) &&
               LayerTypesMatch(Request.LayerTypes, sessionRequest.LayerTypes);
      }

      private static bool LayerTypesMatch(IList<string> aList, IList<string> bList)
      {
        // Two null lists match. Otherwise order counts, so ["a","b"] and ["b","a"] don't match.
        if (aList == null && bList == null) return true;
        if (aList == null || bList == null) return false;
        if (aList.Count != bList.Count) return false;

        for (var i = 0; i < aList.Count; i++)
          if (!string.Equals(aList[i], bList[i], StringComparison.InvariantCultureIgnoreCase))
            return false;

        return true;
      }
    }
  }
}
