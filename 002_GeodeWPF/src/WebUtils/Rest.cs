/*
 * Sends HTTP GET and POST requests and returns the response body as a string, with JSON helpers
 * that serialize the request object and parse the reply. Every call funnels through Request.
 * Request builds the web request through GeodeUtils with a RemoteServerInfo carrying a 15-second
 * Timeout, then sets the method and content type. It writes any body in the chosen encoding, UTF-8
 * by default, and reads the whole response. Request returns null when the created request is not
 * an HttpWebRequest or the response has no stream, and the JSON helpers turn that into an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.Common;

namespace GeodeWPF.WebUtils
{
    public class Rest
    {
        public const string CONTENT_TYPE_JSON = "application/json";
        
        #region GET

        public static string Get(Uri uri, string contentType,
            IEnumerable<KeyValuePair<string, string>> additionalHttpHeaderValues = null)
        {
            return Request(uri, method: "GET", contentType: contentType,
                additionalHttpHeaderValues: additionalHttpHeaderValues);
        }

        public static Json GetJson(Uri uri, IEnumerable<KeyValuePair<string, string>> additionalHttpHeaderValues = null)
        {
            // The contentType is sent as the request's Content-Type header even on a GET, and a
            // null from Request is reported as an exception rather than passed to the parser.
            string responseContent = Get(uri, CONTENT_TYPE_JSON, additionalHttpHeaderValues);
            if (responseContent == null)
                throw new Exception("JSON request returned null.");

            return Json.Parse(responseContent);
        }

        #endregion GET
        
        #region POST

        public static Json PostJson(Uri uri, Json requestObject, Encoding requestEncoding = null,
            IEnumerable<KeyValuePair<string, string>> additionalHttpHeaderValues = null)
        {
            string requestContent = requestObject.ToCompactJsonString();
            string responseContent = Post(uri, CONTENT_TYPE_JSON, requestContent,
                requestEncoding: requestEncoding, additionalHttpHeaderValues: additionalHttpHeaderValues);
            // Unlike GetJson, an empty response string also counts as failure, not only null.
            if (!string.IsNullOrEmpty(responseContent))
                return Json.Parse(responseContent);
            else
                throw new Exception("JSON POST returned empty response.");
        }

        public static string Post(Uri uri, string contentType, string requestContent, Encoding requestEncoding = null,
            IEnumerable<KeyValuePair<string, string>> additionalHttpHeaderValues = null)
        {
            return Request(uri, method: "POST", contentType: contentType, requestContent: requestContent,
                requestEncoding: requestEncoding, additionalHttpHeaderValues: additionalHttpHeaderValues);
        }

        #endregion POST

        #region Main

        public static string Request(Uri uri, string method, string contentType, string requestContent = null,
            Encoding requestEncoding = null,
            IEnumerable<KeyValuePair<string, string>> additionalHttpHeaderValues = null)
        {
            if (requestEncoding == null)
                requestEncoding = Encoding.UTF8;

            // The as-cast yields null for a non-HTTP request, which makes Request return null
            // rather than throw.
            var webRequest = CreateWebRequest(uri, additionalHttpHeaderValues) as HttpWebRequest;
            if (webRequest == null)
                return null;

            webRequest.Method = method;
            webRequest.ContentType = contentType;
            // A null body opens no request stream, as for GET; an empty string still opens it and
            // writes zero bytes.
            if (requestContent != null)
            {
                using (Stream newStream = webRequest.GetRequestStream())
                {
                    byte[] bytes = requestEncoding.GetBytes(requestContent);
                    newStream.Write(bytes, 0, bytes.Length);
                }
            }
            
            // GetResponse throws WebException for HTTP error statuses, so server failures surface
            // as exceptions rather than null.
            using (var resp = webRequest.GetResponse())
            {
                var responseStream = resp.GetResponseStream();
                if (responseStream == null)
                    return null;
                // The reader decodes with StreamReader's default UTF-8 detection, independent of
                // requestEncoding.
                return new StreamReader(responseStream).ReadToEnd();
            }
        }

        private static WebRequest CreateWebRequest(Uri uri,
            IEnumerable<KeyValuePair<string, string>> additionalHttpHeaderValues)
        {
            var remoteServerInfo = new RemoteServerInfo(uri.ToString()) {Timeout = TimeSpan.FromSeconds(15)};

            return GeodeUtils.CreateWebRequest(uri, remoteServerInfo, additionalHttpHeaderValues);
        }

        #endregion
    }
}
