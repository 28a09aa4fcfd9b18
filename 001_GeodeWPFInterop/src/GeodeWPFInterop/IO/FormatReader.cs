/*
 * Parses a GML file into import objects for an IObjectImporter. ImportFromFile checks the MIME
 * type and loads the XML with line numbers. It then collects the GML Point, LineString and Polygon
 * elements in document order and converts each one through ReadPoints, which handles the GML 2 and
 * GML 3 coordinate encodings. A geometry that fails with FormatException or
 * InvalidOperationException is reported with its line number, and the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

namespace GeodeWPFInterop.IO
{
    public class FormatReader
    {
        /// <summary>
        /// Reads a vector file and hands each point, line string and polygon in it to the
        /// importer. What can't be read is told through OnImportError. Only GML
        /// ("application/gml") is read; a polygon gives its exterior ring.
        /// </summary>
        public static void ImportFromFile(IObjectImporter importer, string path, string mimeType,
            IProgress<Tuple<double, string>> progress, CancellationToken cancelToken)
        {
            // A null format ends the import with one error before the file is read.
            if (Module1.FormatFromMimeType(mimeType) == null)
            {
                importer.OnImportError("Unsupported vector format: " + mimeType);
                return;
            }
            XDocument doc;
            try
            {
                // Line info is kept so the errors below can give each geometry's line number.
                doc = XDocument.Load(path, LoadOptions.SetLineInfo);
            }
            catch (Exception ex) when (ex is XmlException || ex is System.IO.IOException)
            {
                // Only XML and IO failures become an error report; other exceptions reach the
                // caller.
                importer.OnImportError(ex.Message);
                return;
            }
            // StartsWith also accepts namespaces that extend the GML URI; Descendants walks the
            // whole tree, so geometries nested inside collections are found too.
            List<XElement> geometries = doc.Descendants()
                .Where(e => e.Name.NamespaceName.StartsWith(GmlNamespace)
                    && (e.Name.LocalName == "Point" || e.Name.LocalName == "LineString" || e.Name.LocalName == "Polygon"))
                .ToList();
            for (int n = 0; n < geometries.Count; n++)
            {
                // The resulting OperationCanceledException is not caught below, so it ends the
                // import.
                cancelToken.ThrowIfCancellationRequested();
                XElement geometry = geometries[n];
                try
                {
                    switch (geometry.Name.LocalName)
                    {
                        case "Point":
                            // Single throws InvalidOperationException when there is more than one
                            // coordinate pair; ReadPoints throws FormatException when there are
                            // none.
                            Point p = ReadPoints(geometry).Single();
                            importer.OnImportObject(new ImportPoint(p.X, p.Y));
                            break;
                        case "LineString":
                            importer.OnImportObject(new ImportPolyline(ReadPoints(geometry)));
                            break;
                        default:
                            // Interior rings are ignored; a polygon with no exterior or
                            // outerBoundaryIs child makes First throw.
                            XElement exterior = geometry.Elements().First(e => e.Name.LocalName == "exterior" || e.Name.LocalName == "outerBoundaryIs");
                            importer.OnImportObject(new ImportPolygon(ReadPoints(exterior)));
                            break;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException)
                {
                    importer.OnImportError(string.Format("Cannot read the {0} on line {1}: {2}",
                        geometry.Name.LocalName, ((IXmlLineInfo)geometry).LineNumber, ex.Message));
                }
                // Failed geometries also advance progress; with 4 geometries the reports are 0.25,
                // 0.5, 0.75 and 1.0.
                progress?.Report(Tuple.Create((n + 1) / (double)geometries.Count, "Importing features..."));
            }
        }

        private const string GmlNamespace = "http://www.opengis.net/gml";

        /// <summary>
        /// The coordinates of a geometry in any of GML's forms: coordinates (GML 2), coord, pos
        /// and posList (GML 3, with srsDimension values a position).
        /// </summary>
        private static IList<Point> ReadPoints(XElement geometry)
        {
            var points = new List<Point>();
            foreach (XElement e in geometry.Descendants())
            {
                switch (e.Name.LocalName)
                {
                    case "coordinates":
                        // The defaults are a comma between values and a space between tuples, so
                        // "1,2 3,4" gives (1,2) and (3,4).
                        string cs = (string)e.Attribute("cs") ?? ",";
                        string ts = (string)e.Attribute("ts") ?? " ";
                        string dec = (string)e.Attribute("decimal") ?? ".";
                        foreach (string tuple in e.Value.Trim().Split(ts.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            // The declared decimal mark becomes a period so that the
                            // invariant-culture parse accepts it.
                            string[] xy = tuple.Replace(dec, ".").Split(cs.ToCharArray());
                            points.Add(new Point(ParseDouble(xy[0]), ParseDouble(xy[1])));
                        }
                        break;
                    case "coord":
                        points.Add(new Point(ParseDouble(e.Elements().First(c => c.Name.LocalName == "X").Value),
                            ParseDouble(e.Elements().First(c => c.Name.LocalName == "Y").Value)));
                        break;
                    case "pos":
                    case "posList":
                        // srsDimension comes from the nearest element that has it, checking this
                        // element first, and is 2 otherwise; with 3, "1 2 10 3 4 20" gives (1,2)
                        // and (3,4), dropping each third value.
                        int dim = (int?)e.AncestorsAndSelf().Select(a => a.Attribute("srsDimension")).FirstOrDefault(a => a != null) ?? 2;
                        string[] values = e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i + 1 < values.Length; i += dim)
                        {
                            points.Add(new Point(ParseDouble(values[i]), ParseDouble(values[i + 1])));
                        }
                        break;
                }
            }
            if (points.Count == 0)
            {
                throw new FormatException("no coordinates");
            }
            return points;
        }

        private static double ParseDouble(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
