/*
 * Runs a loopback HTTP listener on a free port for the tests. It answers each request path with
 * the handler registered for it and records every request and its body in arrival order. The
 * constructor picks the port, starts the listener and starts a background loop. Tests register
 * handlers with On, make their requests, then read Requests and Bodies. Dispose closes the
 * listener, which makes the pending GetContextAsync throw and ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GeodeWPF.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 for the tests: each path answers with what its handler writes,
    /// and every request is kept.
    /// </summary>
    internal class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Action<HttpListenerRequest, HttpListenerResponse>> handlers =
            new Dictionary<string, Action<HttpListenerRequest, HttpListenerResponse>>();

        public TestServer()
        {
            // Binding to port 0 makes the OS pick a free port; its number is read and the probe is
            // stopped so HttpListener can take the port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            // HttpListener prefixes must end in "/", and tests build request URLs by appending a
            // bare path to Url.
            listener.Prefixes.Add(Url);
            listener.Start();
            // The loop is not awaited; it serves one request at a time, finishing each before it
            // waits for the next.
            Task.Run(Loop);
        }

        public string Url { get; }

        public List<HttpListenerRequest> Requests { get; } = new List<HttpListenerRequest>();

        public List<string> Bodies { get; } = new List<string>();

        public void On(string path, Action<HttpListenerRequest, HttpListenerResponse> handler)
        {
            // Assigning through the indexer replaces any earlier handler for the path, so a test
            // can change a path's answer partway through.
            handlers[path] = handler;
        }

        public void On(string path, string contentType, string body, int status = 200)
        {
            On(path, (request, response) => Write(response, contentType, body, status));
        }

        public static void Write(HttpListenerResponse response, string contentType, string body, int status = 200)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            // The length is set before the first write to OutputStream, because the headers go out
            // with that write.
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener makes the pending wait throw, so returning here is how
                    // the loop stops after Dispose.
                    return;
                }
                // The body is read before the handler runs, so Bodies records it even when the
                // handler never reads the stream.
                string body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                // Both lists are added to under one lock, so Bodies[i] always belongs to
                // Requests[i].
                lock (Requests)
                {
                    Requests.Add(context.Request);
                    Bodies.Add(body);
                }
                // Only AbsolutePath is matched, so "/wcs?REQUEST=GetCapabilities" goes to the
                // "/wcs" handler whatever the query.
                if (handlers.TryGetValue(context.Request.Url.AbsolutePath, out var handler))
                    handler(context.Request, context.Response);
                else
                    context.Response.StatusCode = 404;
                // Closing sends the response; an unmatched path gets an empty 404.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
