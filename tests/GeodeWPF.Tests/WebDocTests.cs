/*
 * Tests WebDoc downloads and the Rest JSON helpers against a TestServer. A fetched document keeps
 * its content type, its Cache-Control expiry and its progress reports. Multipart answers split
 * into one document per part, and a cut-off body throws. JSON is read with GET and sent with POST,
 * an HTTP 500 throws WebException, and a NameValueCollection becomes an escaped query string.
 * SyncProgress calls back on the reporting thread, so the progress list is complete when GetWebDoc
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WebUtils;
using Xunit;

namespace GeodeWPF.Tests
{
    public class WebDocTests
    {
        [Fact]
        public void DocumentKeepsItsContentTypeAndExpiry()
        {
            using (var server = new TestServer())
            {
                server.On("/doc", (req, resp) =>
                {
                    // max-age=3600 puts the expiry one hour after now; the assertion allows a
                    // minute either side.
                    resp.Headers["Cache-Control"] = "public, max-age=3600";
                    TestServer.Write(resp, "text/xml", "<a/>");
                });
                var progress = new List<double>();
                // The "text/xml" argument is sent as the Accept header, which the assertion after
                // the download checks.
                using (WebDoc doc = WebDoc.GetWebDoc(new RemoteServerInfo(server.Url + "doc"), "text/xml", new SyncProgress<Tuple<double, long>>(p => progress.Add(p.Item1)), CancellationToken.None))
                {
                    Assert.Equal("text/xml", doc.ContentType);
                    Assert.InRange(doc.CacheExpiration, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
                    Assert.Equal("<a/>", File.ReadAllText(doc.Document.Path));
                    // The first item of each progress tuple is the fraction done, and the last
                    // report is 1.0.
                    Assert.Equal(1.0, progress.Last());
                }
                Assert.Equal("text/xml", server.Requests[0].Headers["Accept"]);
            }
        }

        [Fact]
        public void MultipartResponseIsSplitIntoItsParts()
        {
            using (var server = new TestServer())
            {
                // The preamble before the first boundary is skipped, and the second part's extra
                // Content-ID header does not disturb its content type.
                server.On("/multi", "multipart/mixed; boundary=XyZ",
                    "preamble\r\n--XyZ\r\nContent-Type: text/xml\r\n\r\n<coverage/>\r\n--XyZ\r\nContent-Type: image/tiff\r\nContent-ID: data\r\n\r\nII*\0binary\r\n--XyZ--\r\n");
                using (WebDoc doc = WebDoc.GetWebDoc(new RemoteServerInfo(server.Url + "multi"), "*/*", null, CancellationToken.None))
                {
                    IList<WebDoc> parts = doc.GetMultipartResponseDocs();
                    Assert.Equal(new[] { "text/xml", "image/tiff" }, parts.Select(p => p.ContentType));
                    Assert.Equal("<coverage/>", File.ReadAllText(parts[0].Document.Path));
                    Assert.Equal("II*\0binary", File.ReadAllText(parts[1].Document.Path));
                    // Each part takes the cache expiry of the whole response.
                    Assert.Equal(doc.CacheExpiration, parts[1].CacheExpiration);
                }

                // a quoted boundary and a header name in any case; a body cut inside a part's
                // header is an error
                server.On("/quoted", "multipart/mixed; boundary=\"XyZ\"", "--XyZ\r\ncontent-type: text/xml\r\n\r\n<a/>\r\n--XyZ--\r\n");
                using (WebDoc doc = WebDoc.GetWebDoc(new RemoteServerInfo(server.Url + "quoted"), "*/*", null, CancellationToken.None))
                    Assert.Equal("text/xml", doc.GetMultipartResponseDocs().Single().ContentType);
                // This body stops inside the second part's header and has no closing boundary.
                server.On("/cut", "multipart/mixed; boundary=XyZ", "--XyZ\r\nContent-Type: text/xml\r\n\r\n<a/>\r\n--XyZ\r\nContent-Ty");
                using (WebDoc doc = WebDoc.GetWebDoc(new RemoteServerInfo(server.Url + "cut"), "*/*", null, CancellationToken.None))
                    Assert.Throws<IOException>(() => doc.GetMultipartResponseDocs());
            }
        }

        [Fact]
        public void JsonIsReadAndPostedOverHttp()
        {
            using (var server = new TestServer())
            {
                // Expiry is read back as the raw string, not as a parsed date.
                server.On("/get", "application/json", "{\"session\":\"abc\",\"tileWidth\":256,\"expiry\":\"2026-12-24T10:00:00Z\"}");
                server.On("/post", (req, resp) => TestServer.Write(resp, "application/json", "{\"ok\":true}"));
                Json json = Rest.GetJson(new Uri(server.Url + "get"));
                Assert.Equal("abc", json["session"].AsString());
                Assert.Equal(256, json["tileWidth"].AsInt());
                Assert.Equal("2026-12-24T10:00:00Z", json["expiry"].AsString());
                // A missing key gives null rather than throwing.
                Assert.Null(json["missing"]);

                Json answer = Rest.PostJson(new Uri(server.Url + "post"), Json.Create(new Dictionary<string, Json> { { "mapType", Json.Create("roadmap") } }),
                    additionalHttpHeaderValues: new[] { new KeyValuePair<string, string>("X-Test", "1") });
                // A JSON true read with AsString gives "True", the .NET bool text.
                Assert.Equal("True", answer["ok"].AsString());
                // Bodies[1] is the POST, because request 0 was the GET; the posted JSON is
                // compact, with no spaces.
                Assert.Equal("{\"mapType\":\"roadmap\"}", server.Bodies[1]);
                Assert.Equal("1", server.Requests[1].Headers["X-Test"]);
            }
        }

        [Fact]
        public void HttpErrorIsThrown()
        {
            using (var server = new TestServer())
            {
                server.On("/err", "text/plain", "broken", 500);
                // A 500 status makes GetWebDoc throw a WebException instead of returning a
                // document.
                Assert.ThrowsAny<WebException>(() => WebDoc.GetWebDoc(new RemoteServerInfo(server.Url + "err"), "*/*", null, CancellationToken.None));
            }
        }

        [Fact]
        public void QueryStringEscapesAndRepeatsValues()
        {
            var nvc = new System.Collections.Specialized.NameValueCollection { { "LAYERS", "a b" }, { "LAYERS", "c" }, { " ", "x" }, { "SRS", "EPSG:4326" } };
            // Repeated keys give repeated pairs in order, values are percent-escaped (a space as
            // %20, a colon as %3A), and the " " key is left out.
            Assert.Equal("LAYERS=a%20b&LAYERS=c&SRS=EPSG%3A4326", nvc.ToQueryString());
        }
    }

    /// <summary>
    /// IProgress whose Report calls the callback at once on the caller's thread, unlike
    /// Progress&lt;T&gt;, which posts to a captured context.
    /// </summary>
    internal class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;
        public SyncProgress(Action<T> report) { this.report = report; }
        public void Report(T value) => report(value);
    }
}
