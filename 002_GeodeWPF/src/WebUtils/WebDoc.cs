using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Schema;

using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF.WebUtils
{
    // Represents the result of a web server query.
    // The data can either a simple set of bytes, or an encapsulated (i.e. multipart) set of documents used in HTTP/WCS2.0.
    public class WebDoc : IDisposable
    {
        #region Construction

        /// <summary>
        /// Fetches using the URI, agent, credentials, proxy and timeout stored for a remote server.
        /// </summary>
        public static WebDoc GetWebDoc(RemoteServerInfo rsi, string acceptFormats, IProgress<Tuple<double, long>> progress, CancellationToken cancelToken)
        {
            var requestUri = new Uri(rsi.URI);
            return GetWebDoc(requestUri, rsi.UserAgent, acceptFormats, rsi.Credentials, rsi.Proxy, rsi.Timeout, progress, cancelToken);
        }


        public WebDoc(TempFile doc, string contentType, DateTime exp)
        {
            Document = doc;
            ContentType = contentType;
            CacheExpiration = exp;
        }

        public TempFile Document { get; private set; }
        public string ContentType { get; private set; }
        /// <summary>
        /// Set only for documents fetched from a server; parts split from multipart responses leave
        /// it null.
        /// </summary>
        public WebHeaderCollection Headers { get; private set; }
        public DateTime CacheExpiration { get; private set; }

        #endregion
        
        #region IDisposable Implementation

        // To detect redundant calls
        private bool disposedValue = false;

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Disposing twice is harmless; only the first call releases the temporary file.
            if (!disposedValue)
            {
                if (disposing)
                    Document.Dispose();

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Implementation

        public static WebDoc GetWebDoc(Uri requestUri, string userAgent, string acceptFormats, ICredentials credentials, IWebProxy proxy, TimeSpan timeout,
            IProgress<Tuple<double, long>> progress, CancellationToken cancelToken)
        {
            // A null progress sink is swapped for a no-op one so reporting below needs no null
            // checks.
            progress = progress ?? new NullProgress<Tuple<double, long>>();

            using (var webresp = GetWebResponse(requestUri, userAgent, acceptFormats, credentials, proxy, timeout, cancelToken))
            {
                var cacheExpiration = GetResponseExpiration(webresp.Headers);

                // The expiry is read before the body so it is based on when the response arrived.
                return new WebDoc(SaveResponseToTempFile(webresp, progress, cancelToken), webresp.ContentType, cacheExpiration) { Headers = webresp.Headers };
            }
        }

        // Saves the response data in a TempFile.
        // Also, report progress and cancel if requested. If is not possible to show progress percentage 
        //  when the web server does not provide Content-Length header or if it is not an HttpWebResponse
        private static TempFile SaveResponseToTempFile(WebResponse webresp, IProgress<Tuple<double, long>> progress, CancellationToken cancelToken)
        {
            // A ContentLength of -1 means unknown length, which is reported as -1.0 so callers can
            // show indeterminate progress; non-HTTP responses give 0.
            long responseLength = (webresp as HttpWebResponse)?.ContentLength ?? 0;
            if (responseLength < 0)
                progress.Report(Tuple.Create(-1.0, 0L));

            using (var respStream = webresp.GetResponseStream())
            {
                if (respStream == null)
                    throw new TimeoutException("Server response was empty.");

                using (var temp = new TempFile())
                {
                    using (var resultFile = File.Create(temp.Path))
                    {
                        var buffer = new byte[16384];
                        long total = 0;
                        int numRead;
                        while ((numRead = respStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            total += numRead;
                            resultFile.Write(buffer, 0, numRead);
                            // Cancellation is checked after each chunk is written; the temporary
                            // file is then disposed by its using block.
                            cancelToken.ThrowIfCancellationRequested();
                            if (responseLength > 0)
                            {
                                double amountDone = (double) total/responseLength;
                                // Clamped because a decompressed body can be longer than the
                                // Content-Length sent.
                                amountDone = Math.Max(0, Math.Min(1, amountDone));
                                progress.Report(Tuple.Create(amountDone, total));
                            }
                            else
                            {
                                progress.Report(Tuple.Create(-1.0, total));
                            }
                        }

                        progress.Report(Tuple.Create(1.0, total));
                        // Ownership of the file moves to the returned TempFile so the using block
                        // does not delete it.
                        return new TempFile(temp.Release());
                    }
                }
            }
        }

        // Gets the web response for the given request
        private static WebResponse GetWebResponse(Uri requestUri, string userAgent, string acceptFormats, ICredentials credentials, IWebProxy proxy, TimeSpan timeout,
            CancellationToken cancelToken)
        {
            // Create the request to obtain the desired page
            WebRequest req = WebRequest.Create(requestUri);

            // Cast the request to an HttpWebRequest if that's what it is to set the HTTP-specific parameters
            {
                var httpReq = req as HttpWebRequest;
                if (httpReq != null)
                {
                    // Use the HttpWebRequest functionality to set the HTTP-specific parameters
                    if (string.IsNullOrEmpty(userAgent))
                        httpReq.UserAgent = "IXTADORGeode/1.0";
                    else
                        httpReq.UserAgent = userAgent;
                    httpReq.Accept = acceptFormats;
                    // Because the body is decompressed here, byte counts for progress can exceed
                    // ContentLength.
                    httpReq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    httpReq.AllowAutoRedirect = true;
                }
            }

            // Do the rest of the parameters here that aren't dependent upon the type of WebRequest
            req.Credentials = credentials;

            // Apply proxy settings if given on the WebRequest
            if (proxy != null)
                req.Proxy = proxy;

            // Have the WebRequest obtain the response asynchronously so that we can set a custom timeout and not have 
            //  the application lock up waiting for a response
            var getResponse = Task<WebResponse>.Factory.FromAsync(req.BeginGetResponse, req.EndGetResponse, null);
            // Wait throws OperationCanceledException on cancellation and AggregateException when
            // the request itself fails.
            try
            {
                // If the response times out or is cancelled by the token, go ahead and throw it so the import process will catch it
                if (!getResponse.Wait((int)timeout.TotalMilliseconds, cancelToken))
                {
                    // Aborting ends the request, so a late response does not hold its connection.
                    req.Abort();
                    throw new TimeoutException("Timed out waiting for a response.");
                }
            }
            catch (OperationCanceledException)
            {
                // Aborting stops the pending request so the connection is not left open after
                // cancellation.
                req.Abort();
                throw;
            }
            catch (AggregateException aggEx)
            {
                // A single inner exception is rethrown unwrapped so callers catch WebException
                // directly; this loses its original stack trace.
                if (aggEx.InnerExceptions.Count == 1)
                    throw aggEx.InnerExceptions[0];
                else
                    throw;
            }

            // If response is null, throw an exception so that the import process above will log the error, but continue anyway
            if (getResponse.Result == null)
                throw new TimeoutException($"No response for request: {requestUri}");

            // Give the caller access to the response
            return getResponse.Result;
        }

        private static DateTime GetResponseExpiration(WebHeaderCollection headers)
        {
            // Seven days is both the default lifetime and the upper limit on any server-given
            // lifetime.
            var maxAge = TimeSpan.FromDays(7);
            string cacheControl = headers["Cache-Control"];
            if (cacheControl != null)
            {
                int maxAgeIndex = cacheControl.IndexOf("max-age=");
                int secondsToLive = (int) maxAge.TotalSeconds;
                if (maxAgeIndex >= 0)
                {
                    // Only the leading digits are taken, so "max-age=3600, public" gives 3600.
                    string maxAgeValue = new string(cacheControl.Substring(maxAgeIndex + "max-age=".Length).TakeWhile(char.IsDigit).ToArray());
                    // An unparsable value leaves secondsToLive at 0, so the document expires at
                    // once.
                    int.TryParse(maxAgeValue, out secondsToLive);
                }
                // For example, max-age=2592000 (30 days) is capped to 604800 seconds (7 days).
                secondsToLive = Math.Min(secondsToLive, (int) maxAge.TotalSeconds);
                return DateTime.UtcNow.AddSeconds(secondsToLive);
            }
            else
            {
                string expires = headers["Expires"];
                var defaultExp = DateTime.UtcNow.Add(maxAge);
                DateTime respExp;
                // A missing, unparsable or too distant Expires falls back to seven days from now;
                // a time in the past is kept.
                if (expires == null || !DateTime.TryParse(expires, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out respExp) || respExp > defaultExp)
                {
                    respExp = defaultExp;
                }
                return respExp;
            }
        }

        #endregion
    }
}
