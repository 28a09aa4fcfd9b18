using System.IO;
using System.Text;
using System.Xml;

namespace GeodeWPF.Utils
{
    public static class XmlUtils
    {
        /// <summary>
        /// The encoding an XML document names in its declaration or byte order mark; UTF-8 when
        /// it names none. Reads from the stream, so rewind it afterwards.
        /// </summary>
        public static Encoding GetEncoding(Stream stream)
        {
            var reader = new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Ignore };
            reader.Read();
            return reader.Encoding ?? Encoding.UTF8;
        }
    }
}
