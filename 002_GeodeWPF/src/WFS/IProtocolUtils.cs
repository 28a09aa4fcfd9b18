using System;
using System.Threading;
using System.Xml;
using GeodeWPF.Model;

namespace GeodeWPF.WFS
{
    /// <summary>
    /// The parts of the WFS protocol whose form depends on its version.
    /// </summary>
    interface IProtocolUtils
    {
        bool IsExceptionReport(XmlReader xreader);

        string ReadExceptionReport(XmlReader xreader, string context);

        bool IsCapabilitiesDocument(XmlReader xreader);

        WFSServiceCapabilities ReadServerCapabilities(XmlReader xreader, CancellationToken cancelToken);

        Uri CreateGetFeatureUri(Uri serverUri, MMRVersion ver, WFSMapLayer mapLayer, LatLonBounds geoBounds, MapCRSBounds bounds);
    }
}
