/*
 * Tests tile URL templates and the tile session manager against a TestServer. The first test
 * checks how templates expand server ids, zoom, x, y, quadkey and column placeholders. The session
 * tests check that a session is created by a POST carrying the key and request JSON, stored in a
 * file cache and reused on a later start, created by a GET with a licence token in gateway mode,
 * and that a server's error JSON becomes an exception without blocking the next attempt.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using GeodeWPF.Google;
using GeodeWPF.Licensing;
using GeodeWPF.OSM;
using GeodeWPF.Utils;
using Xunit;

namespace GeodeWPF.Tests
{
    public class TileServerTests
    {
        [Fact]
        public void TileUrlsComeFromTheirTemplates()
        {
            // "{s[a-c]}" expands to each letter of the range, both ends included.
            Assert.Equal(new[] { "a", "b", "c" }, OSMUtils.GetServerIdsFromUri("http://{s[a-c]}.tile.test/{z}/{x}/{y}.png"));
            // One bracket can hold a numeric range and a literal id separated by a comma; the ids
            // come out as the range first, then the literal.
            Assert.Equal(new[] { "1", "2", "mt" }, OSMUtils.GetServerIdsFromUri("http://host${s[1-2, mt]}.test/"));
            // A URI with no server placeholder yields a single empty id, so there is still one
            // server to request from.
            Assert.Equal(new[] { "" }, OSMUtils.GetServerIdsFromUri("http://127.0.0.1/tiles"));
            // A range mixing a digit and a letter is rejected with ApplicationException.
            Assert.Throws<ApplicationException>(() => OSMUtils.GetServerIdsFromUri("http://{s[1-x]}.test/"));

            Assert.Equal("http://b.tile.test/3/5/2.png", OSMUtils.GetTileUri("http://{s[a-c]}.tile.test/{z}/{x}/{y}.png", "b", 3, 5, 2).ToString());
            // The arguments are zoom 2, x 3, y 1. Each quadkey digit is (x bit) + 2 × (y bit),
            // taken from the high bit down. Level 1 gives 1 + 0 = 1 and level 2 gives 1 + 2 = 3,
            // so the quadkey is "13". The col placeholder takes x, which is 3.
            Assert.Equal("http://127.0.0.1/q/13?c=3", OSMUtils.GetTileUri("http://127.0.0.1/q/{quadkey}?c={col}", "", 2, 3, 1).ToString());
            // A template with no placeholders gets "/z/x/y.png" appended: zoom 4, x 1, y 2 gives
            // "/4/1/2.png".
            Assert.Equal("http://127.0.0.1/tiles/4/1/2.png", OSMUtils.GetTileUri("http://127.0.0.1/tiles", "", 4, 1, 2).ToString());
            // At zoom 1 the world is 2 × 2 tiles, so the point at 0, 0 lands at the centre, tile
            // position (1, 1).
            Assert.Equal(new System.Windows.Point(1, 1), OSMUtils.WorldToTilePos(0, 0, 1));
        }

        /// <summary>
        /// EXPIRY is replaced in each test with a Unix-seconds time relative to now, so a session's
        /// remaining lifetime is known.
        /// </summary>
        private const string SessionJson = "{\"session\":\"tok1\",\"expiry\":\"EXPIRY\",\"tileWidth\":256,\"imageFormat\":\"png\",\"tileHeight\":256}";

        [Fact]
        public void MapTilesSessionIsCreatedKeptAndUsed()
        {
            // A random temp directory gives each run an empty file cache; the directory is deleted
            // at the end of the test.
            string cacheDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (var server = new TestServer())
            {
                string expiry = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds().ToString();
                server.On("/v1/createSession", "application/json", SessionJson.Replace("EXPIRY", expiry));
                server.On("/tile/v1/viewport", "application/json", "{\"copyright\":\"Map data ©2026\",\"maxZoomRects\":[]}");
                string baseUrl = server.Url.TrimEnd('/');
                var request = new MapTilesSessionRequest { MapType = "roadmap", LayerTypes = new[] { "layerRoadmap" } };

                var cache = new FileCache(FileCacheManagers.Basic, cacheDir, null, false, TimeSpan.FromDays(7));
                // Blocking on Result is possible because the server loop runs on the thread pool
                // and keeps answering.
                MapTilesApiSession session = new MapTilesSessionManager(baseUrl, "KEY", request, cache).GetApiSessionAsync().Result;

                Assert.Equal("POST", server.Requests[0].HttpMethod);
                Assert.Equal("KEY", server.Requests[0].QueryString["key"]);
                Json sent = Json.Parse(server.Bodies[0]);
                Assert.Equal("roadmap", sent["mapType"].AsString());
                // The request sets no language, yet "en-US" is sent, so the manager supplies that
                // default.
                Assert.Equal("en-US", sent["language"].AsString());
                Assert.Equal("layerRoadmap", sent["layerTypes"].AsArray().Single().AsString());
                Assert.True(session.HasTimeLeft(TimeSpan.FromHours(11)));
                // GetTileRequestUri(1, 2, 3) gives "/v1/2dtiles/3/1/2": the third argument comes
                // first in the path, followed by the first, then the second.
                Assert.Equal(baseUrl + "/v1/2dtiles/3/1/2?session=tok1&key=KEY", session.GetTileRequestUri(1, 2, 3).ToString());
                Assert.Equal("Map data ©2026", session.GetViewport(3, 40, 0, 50, 10).Copyright);
                // Requests[1] is the viewport call made by GetViewport, and it carries the session
                // token from the created session.
                Assert.Equal("tok1", server.Requests[1].QueryString["session"]);

                // a second start finds the session in the file cache and only checks it
                int before = server.Requests.Count;
                var again = new MapTilesSessionManager(baseUrl, "KEY", request, cache).GetApiSessionAsync().Result;
                // Only one new request, the viewport one, is made: the cached session is checked
                // rather than created again, and its tile URIs match the first session's.
                Assert.Equal(before + 1, server.Requests.Count);
                Assert.Equal("/tile/v1/viewport", server.Requests.Last().Url.AbsolutePath);
                Assert.Equal(session.GetTileRequestUri(0, 0, 0), again.GetTileRequestUri(0, 0, 0));
            }
            Directory.Delete(cacheDir, true);
        }

        [Fact]
        public void GatewaySessionCarriesTheLicenceToken()
        {
            using (var server = new TestServer())
            {
                server.On("/createGeodeSession", "application/json", SessionJson.Replace("EXPIRY", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString()));
                var licence = new MockLicensingProvider(new LicensingInfo { ProductKey = "pk-1", SupportCode = "sc" });
                // With no key, no cache and a licensing provider, the manager runs in gateway mode
                // against "/createGeodeSession".
                MapTilesApiSession session = new MapTilesSessionManager(server.Url.TrimEnd('/'), null, new MapTilesSessionRequest(), null, licence).GetApiSessionAsync().Result;

                Assert.True(session.IsGatewayMode);
                Assert.Equal("GET", server.Requests[0].HttpMethod);
                Assert.NotNull(server.Requests[0].Headers[GatewayAuth.AUTH_TOKEN_HTTP_HEADER_KEY]);
                // The session config header holds Base64-encoded JSON; an empty request still
                // sends mapType "satellite".
                string config = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(server.Requests[0].Headers["DrameLia-MapTiles-SessionConfig"]));
                Assert.Equal("satellite", Json.Parse(config)["mapType"].AsString());
                // In gateway mode the tile URL hangs off the server root, with no "/v1" and no
                // key, only the session token.
                Assert.Equal(server.Url + "2dtiles/1/0/0?session=tok1", session.GetTileRequestUri(0, 0, 1).ToString());
            }
        }

        [Fact]
        public void ServerErrorJsonIsThrown()
        {
            using (var server = new TestServer())
            {
                server.On("/v1/createSession", "application/json", "{\"error\":{\"code\":400,\"message\":\"API key not valid.\",\"status\":\"INVALID_ARGUMENT\"}}");
                var manager = new MapTilesSessionManager(server.Url.TrimEnd('/'), "BAD", new MapTilesSessionRequest());
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so its message can be checked.
                var ex = Assert.ThrowsAny<Exception>(() => manager.GetApiSessionAsync().GetAwaiter().GetResult());
                Assert.Contains("API key not valid.", ex.Message);

                // the failed creation is not handed to the next caller, who gets a new session
                server.On("/v1/createSession", "application/json", SessionJson.Replace("EXPIRY", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString()));
                // The same manager instance is used again after the handler is replaced, and this
                // time it returns a session with time left.
                Assert.True(manager.GetApiSessionAsync().Result.HasTimeLeft(TimeSpan.FromMinutes(30)));
            }
        }
    }
}
