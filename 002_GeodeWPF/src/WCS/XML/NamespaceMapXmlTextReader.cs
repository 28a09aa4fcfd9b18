/*
 * Wraps an XML text reader so that each node's namespace URI is looked up in a caller-filled map
 * and replaced when a match is found. It also reports the settings passed to its constructor
 * instead of the reader's own.
 */
namespace GeodeWPF.WCS.XML {
    using System.Xml;
    using System.Collections.Generic;

    public class NamespaceMapXmlTextReader : XmlTextReader {
        
        private readonly XmlReaderSettings settings;
        private readonly IDictionary<string, string> namespaceMap = new Dictionary<string, string>();

        public NamespaceMapXmlTextReader(System.IO.TextReader reader, XmlReaderSettings settings)
            : base(reader) {
            this.settings = settings;
        }

        public override string NamespaceURI {
            get {
                var oldns = base.NamespaceURI;
                string newns;
                return namespaceMap.TryGetValue(oldns, out newns) ? newns : oldns;
            }
        }

        public override XmlReaderSettings Settings {
            get {
                return settings;
            }
        }

        /// <summary>
        /// The live map is returned, so entries added through it change what later nodes report.
        /// </summary>
        public IDictionary<string, string> UriMap {
            get {
                return namespaceMap;
            }
        }
    }
}
