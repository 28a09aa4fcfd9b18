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

        /// <summary>
        /// Moves from an element (or the start of a subtree reader) to its first child element.
        /// Returns false, on the element's end, when it has none.
        /// </summary>
        public static bool MoveToFirstChildElement(this XmlReader reader)
        {
            if (reader.ReadState == ReadState.Initial)
            {
                reader.Read();
            }
            reader.MoveToContent();
            if (reader.IsEmptyElement)
            {
                return false;
            }
            int depth = reader.Depth;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    return true;
                }
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads on to the next element of that local name and moves to its first child element.
        /// </summary>
        public static bool MoveToFirstChildElementOf(this XmlReader reader, string localName)
        {
            while (reader.NodeType != XmlNodeType.Element || reader.LocalName != localName)
            {
                if (!reader.Read())
                {
                    return false;
                }
            }
            return reader.MoveToFirstChildElement();
        }
    }
}
