/*
 * Defines a WCS XML parser that tests for and reads exception reports, capabilities and coverage
 * descriptions from an XmlReader. It also builds a GetCoverage URI from a server, version, layer,
 * bounds, format, optional size and interpolation, and prepares a namespace-mapping reader for a
 * given version.
 */
using GeodeWPF.Model;
using GeodeWPFInterop;
using GeodeWPFInterop.CoordLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;

namespace GeodeWPF.WCS.XML
{
	interface IParseUtils
	{
		bool IsExceptionReport(XmlReader xreader);

		string ReadExceptionReport(XmlReader xreader, string context);

		bool IsCapabilitiesElement(XmlReader xreader);

		WCSServerCapabilities ReadServerCapabilities(XmlReader xreader,
			CancellationToken cancelToken);

		bool IsCoverageDescriptionsElement(XmlReader xreader);

		ICollection<WCSCoverage> ReadCoverageDescriptions(XmlReader xreader,
			CancellationToken cancelToken);

		Uri CreateGetCoverageUri(Uri server,
			MMRVersion wcsVersion,
			WCSMapLayer layer,
			Rect bounds,
            string format,
			System.Drawing.Size? size,
			string interpolation);

        void PrepareReader(NamespaceMapXmlTextReader reader, MMRVersion version);
    }
}
