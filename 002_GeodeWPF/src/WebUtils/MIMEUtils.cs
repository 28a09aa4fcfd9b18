using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using GeodeWPF.Utils;

namespace GeodeWPF.WebUtils
{
    /// <summary>
    /// Splits downloaded web documents into their parts. Parts are read straight from the
    /// document's file, so the file must hold the complete response body.
    /// </summary>
    public static class MIMEUtils
    {
        #region Public Interface

        /// <summary>
        /// A non-multipart document comes back as a one-element list holding the same instance, so
        /// the caller must not dispose both the input and the result separately.
        /// </summary>
        public static IList<WebDoc> GetMultipartResponseDocs(this WebDoc webData)
        {
            if (!webData.ContentType.StartsWith("multipart/"))
                return new List<WebDoc> {webData};
            else
                return GetEncapsulatedDocs(webData);
        }

        #endregion

        #region Implementation

        private static IList<WebDoc> GetEncapsulatedDocs(WebDoc webData)
        {
            // Get the document boundary string.
            // The boundary may be given as a quoted string; the quotes are not part of it.
            string boundary = MediaTypeHeaderValue.Parse(webData.ContentType)
                .Parameters.SingleOrDefault(x => x.Name == "boundary")?.Value?.Trim('"');
            // Without a boundary there is no way to find where one part ends, so this fails rather
            // than return the whole body as one part.
            if (boundary == null)
            {
                throw new InvalidOperationException(
                    "Multipart document does not have a boundary string");
            }

            // Dissect the multipart document into separate child documents.
            var childDocs = new List<WebDoc>();
            // Every step below moves this single file stream, so the order of the calls is what
            // keeps each part aligned with its header.
            using (var fileStream = File.Open(webData.Document.Path, FileMode.Open))
            {
                // Any preamble before the first boundary is skipped and discarded.
                ScanToBoundary(fileStream, boundary);
                SkipNewline(fileStream);
                // GetNextDoc seeks to the end after the final "--" delimiter, which is what ends
                // this loop; any epilogue after it is ignored. If a part cannot be read, the
                // parts read before it are released.
                try
                {
                    while (fileStream.Position != fileStream.Length)
                        childDocs.Add(GetNextDoc(fileStream, boundary, webData.CacheExpiration));
                }
                catch
                {
                    childDocs.ForEach(doc => doc.Dispose());
                    throw;
                }
            }

            return childDocs;
        }

        // Advances the stream to the start of the next part boundary, or to the end of the stream if the boundary string is not found
        static void ScanToBoundary(Stream srcStream, string boundary)
        {
            /*  NOTE: boundary delimiter in document body has "--" prepended to it.
             *  Final delimiter in document body has "--" both prepended and appended.
             */
            byte[] target = Encoding.ASCII.GetBytes("--" + boundary);
            // If the boundary is never found, the stream is left at its end, which callers test as
            // the "not found" signal.
            srcStream.ScanForPattern(target);
        }

        // Skips a newline/linefeed character pair in the given stream
        static void SkipNewline(Stream srcStream)
        {
            // Accepts "\r\n", a bare "\n" or a bare "\r"; at end of stream nothing is consumed.
            int c = srcStream.ReadByte();
            if (c == -1)
                return;
            if (c == '\r')
                c = srcStream.ReadByte();
            // A byte that is not a linefeed is stepped back over so it stays part of the following
            // data.
            if (c != '\n')
                --srcStream.Position;
        }

        /// <summary>
        /// Every part inherits the cache expiration of the enclosing response, since parts carry no
        /// expiry of their own.
        /// </summary>
        static WebDoc GetNextDoc(Stream srcStream, string boundary, DateTime cacheExp)
        {
            // Get the part header
            var header = GetHeader(srcStream);

            // Get the MIME TYPE from the header
            string contentType = header.ContainsKey("Content-Type") ? header["Content-Type"] : string.Empty;

            // Get the body of the part
            TempFile body = GetBody(srcStream, boundary);

            // Skip the multipart terminating boundary.
            if (IsEndSection(srcStream))
                srcStream.Seek(0, SeekOrigin.End);

            // Return a document representing the part
            return new WebDoc(body, contentType, cacheExp);
        }

        // Gets the header information of the next part in the given stream and returns it in a Dictionary<>
        static IDictionary<string, string> GetHeader(Stream srcStream)
        {
            // A duplicate header name makes Add throw ArgumentException; lines without a colon are
            // dropped. Header names are matched in any case.
            var retVal = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Stops at the empty line that ends the part header, or at end of stream, where
            // IsAtBlankLine also returns true.
            while (!IsAtBlankLine(srcStream))
            {
                var line = ReadLine(srcStream);
                string[] pair = line.Split(HeaderKeyValSeparators, 2);
                if (pair.Length == 2)
                    retVal.Add(pair[0].Trim(), pair[1].Trim());
            }

            // Consumes the blank line so the stream points at the first byte of the body.
            SkipNewline(srcStream);
            return retVal;
        }

        /// <summary>
        /// Peeks one byte without consuming it; the position is always restored before returning.
        /// The end of the stream counts as a blank line, since no header line can follow it.
        /// </summary>
        static bool IsAtBlankLine(Stream srcStream)
        {
            // Look at the next byte -- if it is a newline, we're at the end of the line
            int c = srcStream.ReadByte();
            if (c == -1)
                return true;

            bool atBlankLine = (c == '\n' || c == '\r');
            // Restores the peeked byte so the caller sees it again.
            srcStream.Position -= 1;
            return atBlankLine;
        }
        
        // Reads characters in the given stream until a newline/linefeed character pair is hit
        static string ReadLine(Stream src)
        {
            var buffer = new List<byte>();

            while (true)
            {
                int c = src.ReadByte();
                if (c == -1)
                    break;
                if (c == '\r' || c == '\n')
                {
                    // The line break is pushed back so SkipNewline can consume "\r\n" or "\n" as
                    // one unit.
                    src.Position -= 1;
                    break;
                }

                buffer.Add((byte) c);
            }

            SkipNewline(src);
            // Header bytes outside ASCII decode as '?'.
            return Encoding.ASCII.GetString(buffer.ToArray());
        }
        
        // Gets the binary data of a part
        static TempFile GetBody(Stream src, string boundary)
        {
            long bodyStart = src.Position;

            // Reads to the next boundary. On exit, the exact contents of the whole body are known
            ScanToBoundary(src, boundary);
            // Reaching the end means the part has no closing boundary, so the body length cannot
            // be known.
            if (src.Position >= src.Length) // Boundary didn't exist
                throw new IOException("Unexpected end of multipart MIME data.");

            // Record next position. Will need this to move past the bouary (but not the new-line)
            long afterBoundary = src.Position + boundary.Length + 2;

            // Back up to before boundary
            --src.Position;

            // Skip the preceding newline, if present, but don't worry if it's not there
            if (src.ReadByte() == '\n')
            {
                // The line break before the boundary belongs to the delimiter, not the body, so
                // bodyEnd is moved back over "\n" or "\r\n".
                src.Position -= 2;
                if (src.ReadByte() == '\r')
                    --src.Position;
            }

            // At this point bodyEnd - bodyStart is the exact byte count of the part content.
            long bodyEnd = src.Position;

            TempFile retVal;
            // The temporary file is released to a new owner only after a full copy; if the copy
            // throws, the using block disposes the partial file.
            using (var body = new TempFile())
            {
                src.Position = bodyStart;
                using (var dst = File.Open(body.Path, FileMode.Open))
                    CopyBytes(src, dst, bodyEnd - bodyStart);

                retVal = new TempFile(body.Release());
            }

            // Position the source stream where the next header will begin
            src.Position = afterBoundary;
            // After the final delimiter "--" follows the boundary, and it is left for the caller's
            // IsEndSection check.
            if (!IsEndSection(src))
                SkipNewline(src);

            return retVal;
        }
        
        // Copies bytes from the given input stream to the given output stream
        static void CopyBytes(Stream src, Stream dst, long numBytes)
        {
            var buffer = new byte[8192];
            long remaining = numBytes;
            while (remaining > 0)
            {
                int toRead = (int) Math.Min(buffer.Length, remaining);
                int nRead = src.Read(buffer, 0, toRead);
                dst.Write(buffer, 0, nRead);
                remaining -= nRead;

                // A short source stream would otherwise loop forever on zero-length reads.
                if (nRead == 0 && remaining > 0)
                    throw new IOException("Unexpected end of file.");
            }
        }
        
        // Determines if the given stream points to the end of a multipart section
        static bool IsEndSection(Stream src)
        {
            long startPos = src.Position;
            var buffer = new byte[2];
            int nRead = src.Read(buffer, 0, 2);
            src.Position = startPos;
            // Fewer than two bytes left counts as not the end section.
            return nRead == 2 && buffer[0] == '-' && buffer[1] == '-';
        }

        #endregion

        #region Member Variables

        static char[] HeaderKeyValSeparators = new [] {':'};

        #endregion
    }
}
