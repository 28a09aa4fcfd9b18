using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using GeodeWPF.Model;

namespace GeodeWPF.WMS.XML
{
    /// <summary>
    /// Reads the parts of a capabilities document whose form depends on the WMS version.
    /// </summary>
    public interface IParseUtils
    {
        void AddServiceInfo(WMSServerCapabilities caps, XmlReader xreader);

        /// <summary>The GetMap formats and the GetMap address.</summary>
        Tuple<ICollection<string>, string> ReadRequestData(XmlReader xreader);

        void ReadLayer(WMSLayerInfo layer, XmlReader xreader, bool strictAxisOrdering, CancellationToken cancelToken);

        MapStyleInfo ReadLayerStyle(XmlReader xreader);

        void UpdateLayerParameters(ICollection<MapParameterInfo> parameters, XmlReader xreader);
    }
}
