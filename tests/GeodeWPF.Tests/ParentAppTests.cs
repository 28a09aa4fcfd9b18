/*
 * Drives ParentApp against FakeParent pipe servers. It checks message order and contents for image
 * and legend export, reply bytes, timeouts, the no-parent case and a refused licence. The licence
 * tests then host the second pipe whose name the parent receives in license_pname, read the JSON
 * bundle into LicensingInfo, and check how that info gates gateway servers in Restrictions and how
 * the gateway token is encrypted. Connect points a ParentApp at a fake parent's id with a
 * five-second timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GeodeWPF.Licensing;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop;
using Xunit;

namespace GeodeWPF.Tests
{
    public class ParentAppTests
    {
        private static ParentApp Connect(FakeParent parent)
        {
            return new ParentApp { ParentID = parent.Id, Timeout = TimeSpan.FromSeconds(5) };
        }

        [Fact]
        public void ImageExportSendsItsMessagesInOrderAndKeepsTheFile()
        {
            // Five messages are expected and each is answered "OK".
            using (var parent = new FakeParent(5, m => "OK"))
            {
                var image = new InteropCachedBitmap(4, 2);
                var bounds = new MapCRSBounds("EPSG:3857", 100, 200, 50, 75.5);
                Connect(parent).ExportImageToApplication(new LocalMapCategory("Roads"), image, bounds);
                parent.Wait();

                // Layer begin and end wrap the crs and bitmap messages, and both carry the
                // container title.
                Assert.Equal(new[] { "metadata", "layer", "crs", "bitmap", "layer" }, parent.Messages.Select(m => m["type"]));
                Assert.All(parent.Messages, m => Assert.Equal("import", m["target"]));
                Assert.Equal("LOCAL", parent.Messages[0]["GS_Protocol"]);
                Assert.Equal("Roads", parent.Messages[1]["begin"]);
                Assert.Equal("EPSG:3857", parent.Messages[2]["wmsProjCode"]);
                // The last bounds argument, 75.5, is sent as text in boundstop.
                Assert.Equal("75.5", parent.Messages[2]["boundstop"]);
                Assert.Equal("4", parent.Messages[2]["bitmapWidth"]);
                Assert.Equal(image.FilePath, parent.Messages[3]["bitmapFile"]);
                Assert.Equal("Roads", parent.Messages[4]["end"]);
                // The bitmap file must still exist after the call, since the message only carries
                // its path, so the test deletes it itself.
                Assert.True(File.Exists(image.FilePath));
                File.Delete(image.FilePath);
            }
        }

        [Fact]
        public void LegendIsHandedOnAsThePngItsMessageDeclares()
        {
            using (var parent = new FakeParent(1, m => "OK"))
            {
                var legend = new InteropCachedBitmap(2, 1);
                // Stored bytes are blue, green, red, alpha: 10, 20, 30, 255.
                legend.StoreRegion(new byte[] { 10, 20, 30, 255, 0, 0, 0, 255 }, 8, 0, 0, 2, 1);
                Connect(parent).ExportLegendImagesToApplication(new[] { legend }, "Legend - Roads");
                parent.Wait();

                Dictionary<string, string> message = parent.Messages.Single();
                Assert.Equal("image/png", message["legend_filetype"]);
                Assert.Equal("Legend - Roads", message["legendName"]);
                using (var read = new System.Drawing.Bitmap(message["legendFile"]))
                {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, read.RawFormat.Guid);
                    // Read back as ARGB (255, 30, 20, 10), so the PNG keeps the channel order.
                    Assert.Equal(System.Drawing.Color.FromArgb(255, 30, 20, 10), read.GetPixel(0, 0));
                }
                // The call leaves the legend file in place, so the test removes it.
                File.Delete(message["legendFile"]);
            }
        }

        [Fact]
        public void ReplyIsReturnedAndNoParentSendsNothing()
        {
            using (var parent = new FakeParent(1, m => "topic " + m["topic"]))
            {
                byte[] reply = Connect(parent).SendMessage(new Dictionary<string, string> { { "target", "help" }, { "topic", "42" } });
                // The reply comes back as raw bytes, decoded here as UTF-16 as the fake wrote it.
                Assert.Equal("topic 42", Encoding.Unicode.GetString(reply));
            }
            // a parent that takes the message but does not answer in time is given up on
            using (var parent = new FakeParent(1, m => { System.Threading.Thread.Sleep(2500); return "late"; }))
            {
                // A one-second timeout against the reply's 2.5-second delay makes SendMessage
                // throw TimeoutException.
                var app = new ParentApp { ParentID = parent.Id, Timeout = TimeSpan.FromSeconds(1) };
                Assert.Throws<TimeoutException>(() => app.SendMessage(new Dictionary<string, string> { { "target", "help" } }));
            }
            // ParentID 0 gives HasParent false, and SendMessage then returns an empty array.
            var alone = new ParentApp { ParentID = 0 };
            Assert.False(alone.HasParent);
            Assert.Empty(alone.SendMessage(new Dictionary<string, string> { { "target", "exit" } }));
        }

        [Fact]
        public void ParentThatDoesNotAnswerOkRefusesTheLicence()
        {
            using (var parent = new FakeParent(1, m => "NO LICENCE"))
            {
                var app = Connect(parent);
                // A reply other than OK becomes the message of a plain Exception.
                var ex = Assert.Throws<Exception>(() => app.GetLicensingProvider());
                Assert.Equal("NO LICENCE", ex.Message);
                Assert.Equal("license", parent.Messages[0]["target"]);
            }
        }

        private class ServerContainer : LocalMapCategory
        {
            private readonly RemoteServerInfo rsi;
            /// <summary>
            /// Overriding RemoteServerInfo lets the uri alone decide what Restrictions sees.
            /// </summary>
            public ServerContainer(string uri) : base("Server") { rsi = new RemoteServerInfo(uri); }
            public override RemoteServerInfo RemoteServerInfo => rsi;
        }

        [Fact]
        public void LicenceBundleIsReadFromThePipeTheParentWasGiven()
        {
            // Captured from the licence message so the test can host the licence pipe under the
            // name ParentApp chose.
            string pipeName = null;
            using (var parent = new FakeParent(1, m => { pipeName = m["license_pname"]; return "OK"; }))
            {
                ILicensingProvider provider = Connect(parent).GetLicensingProvider();
                var requests = new List<string>();
                // The licence server reads two UTF-16 request lines, answers "Success" and the
                // JSON bundle, then blocks on a read until the client closes.
                Task licenceServer = Task.Run(() =>
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
                    {
                        server.WaitForConnection();
                        var reader = new StreamReader(server, Encoding.Unicode);
                        requests.Add(reader.ReadLine());
                        requests.Add(reader.ReadLine());
                        // UnicodeEncoding(false, false) is little-endian with no byte-order mark,
                        // so nothing precedes the first line.
                        var writer = new StreamWriter(server, new UnicodeEncoding(false, false));
                        writer.WriteLine("Success");
                        writer.WriteLine("{\"LicenseDetails\":{\"PkId\":\"ABC-123\",\"SupportCode\":\"S1-S2-S3\",\"LockingCodeForAppIdentifier\":\"77-x\",\"Aid\":\"A9\"},"
                            + "\"ApplicationDetails\":{\"ApplicationName\":\"HostApp\",\"ApplicationVersion\":\"27\"},\"Enablements\":[{\"Id\":\"other\"}]}");
                        writer.Flush();
                        var end = new byte[4];
                        // Blocks until the client closes its end, so disposing the server does not
                        // cut off the written lines.
                        server.Read(end, 0, 4);
                    }
                });
                LicensingInfo info = provider.GetLicensingInfoAsync().Result;
                licenceServer.Wait(TimeSpan.FromSeconds(10));

                Assert.Equal(new[] { "WaitForInitialization", "GetLicenseJsonBundle" }, requests);
                // Values come out lower-cased. The support code keeps its first two dash-separated
                // parts (s1-s2), and the locking code keeps only the part before the dash (77).
                Assert.Equal("hostapp", info.Product);
                Assert.Equal("abc-123", info.ProductKey);
                Assert.Equal("s1-s2", info.SupportCode);
                Assert.Equal("77", info.LockingCode);
                Assert.Equal("a9", info.ActivationId);
                // The only enablement is "other", so the gateway flag stays false.
                Assert.False(info.HasGoogleMapTilesGatewayEnablement);

                // For this gateway host, access follows HasGoogleMapTilesGatewayEnablement of the
                // current static LicensingInfo, and is denied when there is no info at all.
                var gateway = new ServerContainer("https://gmapsgeodeapi.example/v1/");
                Restrictions.LicensingInfo = info;
                Assert.Equal(Restrictions.Access.Denied, Restrictions.GetMapContainerAccess(gateway));
                info.HasGoogleMapTilesGatewayEnablement = true;
                Assert.Equal(Restrictions.Access.Granted, Restrictions.GetMapContainerAccess(gateway));
                // Restrictions.LicensingInfo is static state shared across tests, so it is cleared
                // again.
                Restrictions.LicensingInfo = null;
                Assert.Equal(Restrictions.Access.Denied, Restrictions.GetMapContainerAccess(gateway));
                // A server no restriction applies to gets NotCovered.
                Assert.Equal(Restrictions.Access.NotCovered, Restrictions.GetMapContainerAccess(new ServerContainer("http://127.0.0.1/wms")));
            }
        }

        [Fact]
        public void GatewayTokenIsTheSupportCodeOverTheEncryptedLicence()
        {
            var info = new LicensingInfo { Product = "hostapp", ProductKey = "abc-123", SupportCode = "s1-s2", LockingCode = "77", Version = "27", ActivationId = "a9" };
            string token = GatewayAuth.CreateToken(info, 500000UL);
            // The token is Base64 of a JSON object keyed by the support code, whose value is the
            // Base64 cipher text.
            Json outer = Json.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(token)));
            byte[] secret = Convert.FromBase64String(outer["s1-s2"].AsString());
            using (var sha = SHA256.Create())
            {
                // The key is SHA-256 of the product key, 32 bytes for AES-256. The IV is the first
                // 16 bytes of SHA-256 over the support code followed by the number passed to
                // CreateToken, here "s1-s2500000".
                byte[] key = sha.ComputeHash(Encoding.UTF8.GetBytes("abc-123"));
                byte[] iv = sha.ComputeHash(Encoding.UTF8.GetBytes("s1-s2500000")).Take(16).ToArray();
                Json inner = Json.Parse(Encoding.UTF8.GetString(Encryption.AesDecrypt(secret, key, iv)));
                // Version and locking code are written as JSON numbers, and pkshort is the product
                // key before its first dash.
                Assert.Equal("{\"product\":\"hostapp\",\"version\":27,\"pkshort\":\"abc\",\"lockingcode\":77,\"aid\":\"a9\"}", inner.ToCompactJsonString());
            }
        }
    }
}
