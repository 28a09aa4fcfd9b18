using System.IO;
using System.Xml;
using GeodeWPF.Model;

namespace GeodeWPF.OGC
{
    public static class XmlUtils
    {
        // Parses the version attribute of the mmr_version element into the MMRVersion.
        // Reader must be positioned at the mmr_version element,
        // Returns reader's position at mmr_version element start
        public static MMRVersion GetMMRVersion(this XmlReader xreader)
        {
            if (xreader.NodeType != XmlNodeType.Element || !xreader.MoveToAttribute("version"))
            {
                throw new InvalidDataException("Protocol version attribute was not found.");
            }

            // The finally moves the reader back from the attribute to the element, even when the
            // MMRVersion constructor throws on a bad value.
            try
            {
                return new MMRVersion(xreader.Value);
            }
            finally
            {
                xreader.MoveToElement();
            }
        }

    }
}
