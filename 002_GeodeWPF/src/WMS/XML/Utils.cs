/*
 * Turns WMS capabilities XML into the application's model objects, with one parser per protocol
 * version. Utils.Instance looks up a shared IParseUtils for a version. Each version class
 * deserializes Service, Request and Style fragments with XmlSerializer and copies their fields
 * onto WMSServerCapabilities or model objects. Layer parsing is common code: every version's
 * ReadLayer hands off to CommonParseUtils.ReadLayer. That method walks the XmlReader node by node,
 * recurses into nested Layer elements, and calls back into the version object for Style, Dimension
 * and Extent. The walk relies on each helper leaving the reader past the element it consumed, so
 * the loop resumes at the next sibling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;

using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF.WMS.XML {
    /// <summary>
    /// Entry point that maps a WMS version to the parser able to read documents of that version.
    /// </summary>
    public static class Utils {
        /// <summary>
        /// Returns the shared parser registered for the exact version key; any other version, such
        /// as 1.2.0, throws InvalidOperationException. The lookup uses the dictionary's default
        /// equality for MMRVersion.
        /// </summary>
        public static IParseUtils Instance(MMRVersion version) {
            if (!instances.TryGetValue(version, out var ans))
                throw new InvalidOperationException($"WMS version {version} is not supported at this time.");
            return ans;
        }

        /// <summary>
        /// One parser object per supported version, shared by every caller. The parser classes have
        /// no fields, so sharing them carries no per-call state.
        /// </summary>
        static IDictionary<MMRVersion, IParseUtils> instances = new Dictionary<MMRVersion, IParseUtils>() {
            { new MMRVersion(1, 0, 0), new XmlParseUtils_1_0_0() },
            { new MMRVersion(1, 1, 1), new XmlParseUtils_1_1_1() },
            { new MMRVersion(1, 3, 0), new XmlParseUtils_1_3_0() },
        };
    }

    /// <summary>
    /// Parser for WMS 1.0.0 documents, where keywords are one string, formats are typed elements
    /// and styles carry no legends.
    /// </summary>
    class XmlParseUtils_1_0_0 : IParseUtils {
        /// <summary>
        /// Deserializes the Service element at the reader's position and copies its descriptive
        /// fields. This version has no contact block and no size or layer limits, so those
        /// capability fields are not touched.
        /// </summary>
        public void AddServiceInfo(WMSServerCapabilities caps, XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_0_0.Service));
            XML_1_0_0.Service service = (XML_1_0_0.Service) serializer.Deserialize(xreader);

            caps.Title = service.Title;
            caps.Abstract = service.Abstract;
            // Keywords arrive as one comma-separated string and are split without trimming, so
            // "weather, radar" yields "weather" and " radar".
            if (service.Keywords != null)
                caps.Keywords.AddRange(service.Keywords.Split(','));
            caps.Fees = service.Fees;
            caps.AccessConstraints = service.AccessConstraints;
        }

        /// <summary>
        /// Returns the supported image formats paired with a base request URL. Each format element
        /// is recognised by its deserialized type, and only GIF, PNG and JPEG are mapped to names.
        /// Every other format type is dropped.
        /// </summary>
        public Tuple<ICollection<string>, string> ReadRequestData(XmlReader xreader) {
            List<string> formats = new List<string>();
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_0_0.Request));
            XML_1_0_0.Request req = (XML_1_0_0.Request) serializer.Deserialize(xreader);
            foreach (var item in req.Items) {
                if (item.GetType() == typeof(XML_1_0_0.Capabilities)) {
                    foreach (var f in ((XML_1_0_0.Capabilities)item).Format) {
                        Type fType = f.GetType();
                        if (fType == typeof(XML_1_0_0.GIF))
                            formats.Add("GIF");
                        else if (fType == typeof(XML_1_0_0.PNG))
                            formats.Add("PNG");
                        else if (fType == typeof(XML_1_0_0.JPEG))
                            formats.Add("JPEG");
                    }
                    // Only the first Capabilities item in the Request is examined; later ones are
                    // ignored.
                    break;
                }
            }

            // 1.0.0 yields no GetMap URL here, so the second tuple item is always empty for this
            // version.
            return Tuple.Create<ICollection<string>, string>(formats, string.Empty);
        }

        /// <summary>
        /// Shares the common layer walk and passes this version, which AddCRSBoundingBox uses to
        /// decide axis order.
        /// </summary>
        public void ReadLayer(WMSLayerInfo layer, XmlReader xreader, bool strictAxisOrdering, CancellationToken cancelToken) {
            CommonParseUtils.ReadLayer(this, layer, xreader, new MMRVersion(1, 0, 0), strictAxisOrdering, cancelToken);
        }

        /// <summary>
        /// A 1.0.0 style has no legend URLs, so the style is built with an empty legend list.
        /// </summary>
        public MapStyleInfo ReadLayerStyle(XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_0_0.Style));
            XML_1_0_0.Style s = (XML_1_0_0.Style) serializer.Deserialize(xreader);
            List<MapLegendInfo> legend = new List<MapLegendInfo>();
            return new MapStyleInfo(s.Name, s.Title, s.Abstract, legend);
        }

        public void UpdateLayerParameters(ICollection<MapParameterInfo> parameters, XmlReader xreader) {
    /*
        * WMS 1.1.1 has Extent element that Replicates the Dimension element
        * Only need to implement on version
        */
        }
    }

    /// <summary>
    /// Parser for WMS 1.1.1 documents, where dimensions are split into a Dimension declaration and
    /// a separate Extent carrying the values.
    /// </summary>
    class XmlParseUtils_1_1_1 : IParseUtils {
        /// <summary>
        /// Copies the Service element's fields onto the capabilities. KeywordList entries are added
        /// as they are, without trimming or removing blanks. LayerLimit, MaxWidth and MaxHeight are
        /// not set for this version.
        /// </summary>
        public void AddServiceInfo(WMSServerCapabilities caps, XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_1_1.Service));
            XML_1_1_1.Service service = (XML_1_1_1.Service) serializer.Deserialize(xreader);

            caps.Title = service.Title;
            caps.Abstract = service.Abstract;
            if (service.KeywordList != null)
                caps.Keywords.AddRange(service.KeywordList);
            // A new ContactInfo is created only when ContactInformation is present; otherwise
            // caps.Contact keeps whatever value it already had. The person and address blocks are
            // optional, and their fields stay unset when absent.
            if (service.ContactInformation != null) {
                caps.Contact = new ContactInfo();
                if (service.ContactInformation.ContactPersonPrimary != null) {
                    caps.Contact.PersonName = service.ContactInformation.ContactPersonPrimary.ContactPerson;
                    caps.Contact.Organization = service.ContactInformation.ContactPersonPrimary.ContactOrganization;
                }
                caps.Contact.Position = service.ContactInformation.ContactPosition;
                if (service.ContactInformation.ContactAddress != null) {
                    caps.Contact.AddressType = service.ContactInformation.ContactAddress.AddressType;
                    caps.Contact.Address = service.ContactInformation.ContactAddress.Address;
                    caps.Contact.City = service.ContactInformation.ContactAddress.City;
                    caps.Contact.StateOrProvince = service.ContactInformation.ContactAddress.StateOrProvince;
                    caps.Contact.Country = service.ContactInformation.ContactAddress.Country;
                    caps.Contact.PostalCode = service.ContactInformation.ContactAddress.PostCode;
                }
                caps.Contact.Email = service.ContactInformation.ContactElectronicMailAddress;
                caps.Contact.Fax = service.ContactInformation.ContactFacsimileTelephone;
                caps.Contact.Voice = service.ContactInformation.ContactVoiceTelephone;
            }
            caps.Fees = service.Fees;
            caps.AccessConstraints = service.AccessConstraints;
        }

        /// <summary>
        /// Returns the GetMap format list as deserialized, together with the URL of the first HTTP
        /// Get entry found across the DCPType entries. Post entries are passed over.
        /// </summary>
        public Tuple<ICollection<string>, string> ReadRequestData(XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_1_1.Request));
            XML_1_1_1.Request req = (XML_1_1_1.Request) serializer.Deserialize(xreader);
            string href = string.Empty;
            foreach (var dcpType in req.GetMap.DCPType) {
                foreach (object get in dcpType.HTTP) {
                    if (get is XML_1_1_1.Get) {
                        href = (get as XML_1_1_1.Get).OnlineResource.href;
                        // Stops at the first Get in this DCPType. The outer loop then stops once a
                        // non-blank URL has been found.
                        break;
                    }
                }
                if (!string.IsNullOrWhiteSpace(href))
                    break;
            }
            // Trailing '?' and '/' characters are stripped so callers can append their own query.
            // A value ending "/wms/?" becomes "/wms". When no Get is found, the URL stays empty.
            if (!string.IsNullOrWhiteSpace(href))
                href = href.TrimEnd('?', '/');

            return Tuple.Create<ICollection<string>, string>(req.GetMap.Format, href);
        }

        public void ReadLayer(WMSLayerInfo layer, XmlReader xreader, bool strictAxisOrdering, CancellationToken cancelToken) {
            CommonParseUtils.ReadLayer(this, layer, xreader, new MMRVersion(1, 1, 1), strictAxisOrdering, cancelToken);
        }

        /// <summary>
        /// Builds the style with one legend entry per LegendURL. The width and height attributes
        /// are parsed as unsigned integers.
        /// </summary>
        public MapStyleInfo ReadLayerStyle(XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_1_1.Style));
            XML_1_1_1.Style s = (XML_1_1_1.Style) serializer.Deserialize(xreader);
            List<MapLegendInfo> legend = new List<MapLegendInfo>();
            if (s.LegendURL != null) {
                foreach (var item in s.LegendURL) {
                    legend.Add(new MapLegendInfo(item.Format, item.OnlineResource.href, uint.Parse(item.width), uint.Parse(item.height)));
                }
            }

            return new MapStyleInfo(s.Name, s.Title, s.Abstract, legend);
        }

        /// <summary>
        /// Called for both Dimension and Extent elements. A Dimension adds a parameter with only
        /// name and units, leaving a null default and false flags. An Extent with the same name
        /// then replaces it with the full definition.
        /// </summary>
        public void UpdateLayerParameters(ICollection<MapParameterInfo> parameters, XmlReader xreader) {

            // Any element other than Dimension is treated as an Extent; ReadLayer routes only
            // these two names here.
            if (xreader.Name == "Dimension") {
                XmlSerializer serializer = new XmlSerializer(typeof(XML_1_1_1.Dimension));
                XML_1_1_1.Dimension d = (XML_1_1_1.Dimension) serializer.Deserialize(xreader);
                var param = new MapParameterInfo(d.name, d.units, d.unitSymbol, null, false, false, null);
                parameters.Add(param);
            } else {
                XmlSerializer serializer = new XmlSerializer(typeof(XML_1_1_1.Extent));
                XML_1_1_1.Extent ext = (XML_1_1_1.Extent) serializer.Deserialize(xreader);
        /*
              //wms 1.1.1, spec page 54, http://portal.opengeospatial.org/files/?artifact_id=1317
              multipleValues: "0" or absent: It is not allowed to request multiple values. "1": It is allowed to request multiple values.
          */
        /*
          WMS 1.1.1 Compabile Sets: If the extent for a dimension consists of a start and end, no use of nearestValue is allowed.
          While the Unique Identifier of the Extent element should match that of the Dimension, the value may domain may be different
          Note: this may need some work on how it is handled both with the Extent "upgrading" and how Requests are handled.
        */
                var p = parameters.FirstOrDefault(e => e.Name == ext.name); //(should only be one)
                // Merges the two elements: name, units and symbol come from the earlier Dimension,
                // while default, value list and flags come from the Extent. Each flag is true only
                // for the Item1 enum value; any other value gives false. The old entry is removed
                // before the merged one is added, so the name stays unique.
                if (p != null) {
                    parameters.Remove(p);
                    parameters.Add(new MapParameterInfo(p.Name, p.Units, p.UnitSymbol, ext.@default, ext.multipleValues == XML_1_1_1.ExtentMultipleValues.Item1, ext.nearestValue == XML_1_1_1.ExtentNearestValue.Item1, ext.Value));
                } else {
        /*
          Note:
          This case is here for completeness, but I'm not sure it is valid. The Extent would need to be
          defined before the parameter. There is no issue with the Dimension being defined after the
          Extent, but the Extent needs them Dimension already defined to "upgrade" it. Then the layer
          would be WMS 1.1.1
        */
                    parameters.Add(new MapParameterInfo(ext.name, string.Empty, string.Empty, ext.@default, ext.multipleValues == XML_1_1_1.ExtentMultipleValues.Item1, ext.nearestValue == XML_1_1_1.ExtentNearestValue.Item1, ext.Value));
                }
            }
        }
    }

    /// <summary>
    /// Parser for WMS 1.3.0 documents, which add service limits and put each full dimension
    /// definition in a single element.
    /// </summary>
    class XmlParseUtils_1_3_0 : IParseUtils {
        /// <summary>
        /// Same mapping as 1.1.1, with service limits added at the end.
        /// </summary>
        public void AddServiceInfo(WMSServerCapabilities caps, XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_3_0.Service));
            XML_1_3_0.Service service = (XML_1_3_0.Service) serializer.Deserialize(xreader);

            caps.Title = service.Title;
            caps.Abstract = service.Abstract;
            // Each keyword item is an object, and only its Value text is kept.
            if (service.KeywordList != null) {
                caps.Keywords.AddRange(service.KeywordList.Select(i => i.Value));
            }
            if (service.ContactInformation != null) {
                caps.Contact = new ContactInfo();
                if (service.ContactInformation.ContactPersonPrimary != null) {
                    caps.Contact.PersonName = service.ContactInformation.ContactPersonPrimary.ContactPerson;
                    caps.Contact.Organization = service.ContactInformation.ContactPersonPrimary.ContactOrganization;
                }
                caps.Contact.Position = service.ContactInformation.ContactPosition;
                if (service.ContactInformation.ContactAddress != null) {
                    caps.Contact.AddressType = service.ContactInformation.ContactAddress.AddressType;
                    caps.Contact.Address = service.ContactInformation.ContactAddress.Address;
                    caps.Contact.City = service.ContactInformation.ContactAddress.City;
                    caps.Contact.StateOrProvince = service.ContactInformation.ContactAddress.StateOrProvince;
                    caps.Contact.Country = service.ContactInformation.ContactAddress.Country;
                    caps.Contact.PostalCode = service.ContactInformation.ContactAddress.PostCode;
                }
                caps.Contact.Email = service.ContactInformation.ContactElectronicMailAddress;
                caps.Contact.Fax = service.ContactInformation.ContactFacsimileTelephone;
                caps.Contact.Voice = service.ContactInformation.ContactVoiceTelephone;
            }
            caps.Fees = service.Fees;
            caps.AccessConstraints = service.AccessConstraints;
            // Blank or missing limits become 0; for example a MaxWidth of "2048" gives 2048, and
            // an absent one gives 0. A non-numeric value makes uint.Parse throw, which ends this
            // method.
            caps.LayerLimit = string.IsNullOrWhiteSpace(service.LayerLimit) ? 0 : uint.Parse(service.LayerLimit);
            caps.MaxWidth = string.IsNullOrWhiteSpace(service.MaxWidth) ? 0 : uint.Parse(service.MaxWidth);
            caps.MaxHeight = string.IsNullOrWhiteSpace(service.MaxHeight) ? 0 : uint.Parse(service.MaxHeight);
        }

        /// <summary>
        /// Returns the GetMap format list and the first HTTP Get URL. Each DCPType holds at most
        /// one Get, reached through a null-conditional chain.
        /// </summary>
        public Tuple<ICollection<string>, string> ReadRequestData(XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_3_0.Request));
            XML_1_3_0.Request req = (XML_1_3_0.Request)serializer.Deserialize(xreader);
            string href = string.Empty;
            foreach (var dcpType in req.GetMap.DCPType) {
                // Every iteration overwrites href, so if no entry has a URL the result is null
                // rather than empty. With no DCPType entries at all, href stays empty.
                href = dcpType?.HTTP?.Get?.OnlineResource?.href;
                if (href != null) {
                    break;
                }
            }
            if (!string.IsNullOrWhiteSpace(href))
                href = href.TrimEnd('?', '/');

            return Tuple.Create<ICollection<string>, string>(req.GetMap.Format, href);
        }

        public void ReadLayer(WMSLayerInfo layer, XmlReader xreader, bool strictAxisOrdering, CancellationToken cancelToken) {
            CommonParseUtils.ReadLayer(this, layer, xreader, new MMRVersion(1, 3, 0), strictAxisOrdering, cancelToken);
        }

        /// <summary>
        /// Like 1.1.1, but a LegendURL missing a width or height is left out of the legend instead
        /// of being parsed.
        /// </summary>
        public MapStyleInfo ReadLayerStyle(XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_3_0.Style));
            XML_1_3_0.Style s = (XML_1_3_0.Style) serializer.Deserialize(xreader);
            List<MapLegendInfo> legend = new List<MapLegendInfo>();
            if (s.LegendURL != null) {
                foreach (var item in s.LegendURL) {
                    if (!string.IsNullOrWhiteSpace(item.width) && !string.IsNullOrWhiteSpace(item.height))
                        legend.Add(new MapLegendInfo(item.Format, item.OnlineResource.href, uint.Parse(item.width), uint.Parse(item.height)));
                }
            }

            return new MapStyleInfo(s.Name, s.Title, s.Abstract, legend);
        }

        /// <summary>
        /// In 1.3.0 a Dimension carries its default, flags and values itself. Each element
        /// therefore adds a complete parameter; names are not checked for duplicates.
        /// </summary>
        public void UpdateLayerParameters(ICollection<MapParameterInfo> parameters, XmlReader xreader) {
            XmlSerializer serializer = new XmlSerializer(typeof(XML_1_3_0.Dimension));
            XML_1_3_0.Dimension d = (XML_1_3_0.Dimension) serializer.Deserialize(xreader);
            var param = new MapParameterInfo(d.name, d.units, d.unitSymbol, d.@default, d.multipleValues, d.nearestValue, d.Value);
            parameters.Add(param);
        }
    }

    /// <summary>
    /// Version-independent reader walks shared by all three parsers. Each helper expects the reader
    /// on its element's start tag and returns with it moved past that element.
    /// </summary>
    static class CommonParseUtils {
        /// <summary>
        /// Removes runs of characters other than letters, digits, '-', ':' and whitespace. For
        /// example "(EPSG:4326)" becomes "EPSG:4326"; surrounding whitespace is kept.
        /// </summary>
        static Regex InvalidCRSChars = new Regex(@"[^\p{L}-:\d\s]+");

        /// <summary>
        /// Fills layer from a Layer element. Precondition: the reader is on that element's start
        /// tag. Attributes are read first, then each child element is dispatched by name. Nested
        /// Layer children are parsed recursively into new child objects. The method returns with
        /// the reader past this layer's end tag, so a caller's loop continues at the next sibling.
        /// </summary>
        public static void ReadLayer(IParseUtils util, WMSLayerInfo layer, XmlReader xreader, MMRVersion version, bool strictAxisOrdering, CancellationToken cancelToken) {
            // Each attribute is handed to AddLayerAttribute, which reads its value while the
            // reader sits on that attribute.
            while (xreader.MoveToNextAttribute()) {
                AddLayerAttribute(layer, xreader);
                cancelToken.ThrowIfCancellationRequested();
            }
            // Steps off the attribute list into the element content. A self-closing Layer has
            // none, so the reader moves past it and the layer ends here.
            xreader.MoveToElement();
            if (xreader.IsEmptyElement) {
                xreader.Read();
                return;
            }
            // Read enters the element's first child node, and MoveToContent skips whitespace,
            // comments and processing instructions to reach an element or end tag.
            xreader.Read();
            //move content excludes any JUNK nodes reactivity comment nodes
            xreader.MoveToContent();

            // Each case consumes its whole element. The code after the switch then advances to the
            // next child element or ends the loop at this layer's end tag.
            bool end = false;
            while (!end) {
                switch (xreader.Name) {
                case "Name":
                    // The layer's Name text becomes its ID.
                    layer.ID = xreader.ReadElementContentAsString();
                    break;
                case "Title":
                    layer.Title = xreader.ReadElementContentAsString();
                    break;
                case "Abstract":
                    // ReadInnerXml keeps any markup inside Abstract as text, not just the
                    // character content.
                    layer.Abstract = xreader.ReadInnerXml();
                    break;
                case "KeywordList":
                    // The subtree reader limits keyword reading to this element. Once it is
                    // disposed, the outer reader rests on the KeywordList end tag, or on the
                    // element itself if it is empty, and the following Read steps past it.
                    using (XmlReader kreader = xreader.ReadSubtree()) {
                        layer.Keywords.AddRange(ReadKeywords(kreader));
                    }
                    xreader.Read();
                    break;
                // Older versions give geographic bounds as attributes, and 1.3.0 as child
                // elements. Whichever appears last sets GeoBounds.
                case "LatLonBoundingBox":
                    layer.GeoBounds = ReadLatLonBoundingBox(xreader);
                    break;
                case "EX_GeographicBoundingBox":
                    layer.GeoBounds = ReadGeoBoundingBox(xreader);
                    break;

                case "SRS":
                case "CRS":
                    // Cleaned CRS names are added once each, compared as exact strings after
                    // cleanup.
                    var crs = InvalidCRSChars.Replace(xreader.ReadElementContentAsString(), "");
                    if (!layer.DataSRS.Contains(crs))
                        layer.DataSRS.Add(crs);
                    break;
                case "BoundingBox":
                    AddCRSBoundingBox(layer.CRSBounds, xreader, version, strictAxisOrdering);
                    break;
                // Both element names go to the version parser, since their meaning differs between
                // 1.1.1 and 1.3.0.
                case "Dimension":
                case "Extent":
                    util.UpdateLayerParameters(layer.Parameters, xreader);
                    break;
                case "Style":
                    layer.Styles.Add(util.ReadLayerStyle(xreader));
                    break;
                case "MinScaleDenominator":
                    layer.MinScaleDenominator = xreader.ReadElementContentAsDouble();
                    break;
                case "MaxScaleDenominator":
                    layer.MaxScaleDenominator = xreader.ReadElementContentAsDouble();
                    break;
                case "ScaleHint":
                    ReadScaleHint(layer, xreader);
                    break;
                case "Layer":
                    // The child is created with its parent and added to the list before it is
                    // filled. The recursive call consumes the child's end tag, so any end tag
                    // reached later belongs to this layer.
                    WMSLayerInfo child = new WMSLayerInfo(layer);
                    layer.Layers.Add(child);
                    ReadLayer(util, child, xreader, version, strictAxisOrdering, cancelToken);
                    break;
                default:
                    // Unknown elements are skipped together with all their children.
                    xreader.Skip();
                    break;
                }
                // Cancellation is checked after every child element, so a large capabilities tree
                // can be abandoned partway through.
                cancelToken.ThrowIfCancellationRequested();

                //move content excludes any JUNK nodes reactivity comment nodes
                xreader.MoveToContent();
                // This layer's own end tag has been reached; the loop exits and the final Read
                // steps past it.
                if (xreader.NodeType == XmlNodeType.EndElement && xreader.Name == "Layer")
                    break;
                // After a helper leaves the reader on text or on another element's end tag,
                // reading continues until the next element. The loop ends instead when the
                // document runs out or this layer's end tag appears.
                while (xreader.NodeType != XmlNodeType.Element) {
                    cancelToken.ThrowIfCancellationRequested();
                    if (!xreader.Read()) {
                        end = true;
                        break;
                    }

                    //move content excludes any JUNK nodes reactivity comment nodes
                    xreader.MoveToContent();
                    //close and empty? <Layer><Layer /><Name>NA-Radar</Name>...
                    if (xreader.NodeType == XmlNodeType.EndElement && xreader.Name == "Layer") {
                        end = true;
                        break;
                    }
                }
                cancelToken.ThrowIfCancellationRequested();
            }

            // Moves past the Layer end tag, or past the last node read when the document ended.
            xreader.Read();
        }

        /// <summary>
        /// Reads the min and max attributes; for example min="0.5" max="100" sets 0.5 and 100, and
        /// other attributes are ignored. The closing Read moves past an empty ScaleHint element.
        /// </summary>
        static void ReadScaleHint(WMSLayerInfo layer, XmlReader xreader) {
            while (xreader.MoveToNextAttribute()) {
                if (xreader.Name == "min") {
                    layer.MinScaleHint = xreader.ReadContentAsDouble();
                } else if (xreader.Name == "max") {
                    layer.MaxScaleHint = xreader.ReadContentAsDouble();
                }
            }
            xreader.Read();
        }

        /// <summary>
        /// Maps one known Layer attribute onto the layer; unknown attributes are ignored. The
        /// boolean attributes follow xs:boolean, so "1" and "true" both give true. Counts and sizes
        /// are parsed as unsigned integers, for example cascaded="2" gives 2.
        /// </summary>
        static void AddLayerAttribute(WMSLayerInfo layer, XmlReader xreader) {
            switch (xreader.Name) {
            case "queryable":
                layer.Queryable = xreader.ReadContentAsBoolean();
                break;
            case "cascaded":
                layer.Cascaded = uint.Parse(xreader.ReadContentAsString());
                break;
            case "opaque":
                layer.Opaque = xreader.ReadContentAsBoolean();
                break;
            case "noSubsets":
                layer.NoSubsets = xreader.ReadContentAsBoolean();
                break;
            case "fixedWidth":
                layer.FixedWidth = uint.Parse(xreader.ReadContentAsString());
                break;
            case "fixedHeight":
                layer.FixedHeight = uint.Parse(xreader.ReadContentAsString());
                break;
            default:
                break;
            }
        }

        /// <summary>
        /// Collects Keyword texts, already trimmed, and drops entries that are blank.
        /// </summary>
        static ICollection<string> ReadKeywords(XmlReader xreader) {
            return ReadNodeValues(xreader, "Keyword")
            .Where(x => !String.IsNullOrWhiteSpace(x))
            .ToList();
        }

        /// <summary>
        /// Collects the trimmed text of every element whose local name matches, ignoring prefixes,
        /// and skips other elements with their subtrees. Non-element nodes are read past. The loop
        /// ends only when Read returns false, so it is meant for a subtree reader that ends with
        /// its element.
        /// </summary>
        public static ICollection<string> ReadNodeValues(XmlReader xreader, string elementName) {
            List<string> ans = new List<string>();
            xreader.MoveToFirstChildElement();
            while (true) {
                if (xreader.NodeType == XmlNodeType.Element) {
                    if (xreader.LocalName == elementName) {
                        ans.Add(xreader.ReadElementContentAsString().Trim());
                    } else {
                        xreader.Skip();
                    }
                } else if (!xreader.Read()) {
                    break;
                }
            }
            return ans;
        }

        /// <summary>
        /// Reads a LatLonBoundingBox from its attributes. Each default lies outside the valid range
        /// (-361/361 for longitude, -91/91 for latitude), so a missing attribute leaves an
        /// out-of-range value.
        /// </summary>
        static LatLonBounds ReadLatLonBoundingBox(XmlReader xreader) {
            double minLon = -361, maxLon = 361;
            double minLat = -91, maxLat = 91;
            while (xreader.MoveToNextAttribute()) {
                if (xreader.Name == "minx") {
                    minLon = xreader.ReadContentAsDouble();
                } else if (xreader.Name == "maxx") {
                    maxLon = xreader.ReadContentAsDouble();
                } else if (xreader.Name == "miny") {
                    minLat = xreader.ReadContentAsDouble();
                } else if (xreader.Name == "maxy") {
                    maxLat = xreader.ReadContentAsDouble();
                }
            }
            // The box has only attributes, so one Read moves past it.
            xreader.Read();

            try {
                // Arguments go in west, east, north, south order, as the warning shows. If the
                // constructor throws, the warning is logged and LatLonBounds.All is used, so one
                // bad box does not stop the layer from loading.
                return new LatLonBounds(minLon, maxLon, maxLat, minLat);
            } catch (Exception) {
                GeodeWPF.Utils.GLog.LogWarning("Layer has invalid LatLonBoundingBox: w={0}, e={1}, n={2}, s={3}", minLon, maxLon, maxLat, minLat);
                return LatLonBounds.All;
            }

        }

        /// <summary>
        /// Reads the 1.3.0 form, whose bounds are child elements. It uses the same out-of-range
        /// defaults and the same fallback to LatLonBounds.All.
        /// </summary>
        static LatLonBounds ReadGeoBoundingBox(XmlReader xreader) {
            double minLon = -361, maxLon = 361;
            double minLat = -91, maxLat = 91;
            xreader.Read();
            xreader.MoveToContent();
            // Loops until this element's own end tag, skipping unknown children. Each read case
            // leaves the reader on the next node, which MoveToContent then settles.
            while (xreader.NodeType != XmlNodeType.EndElement || xreader.Name != "EX_GeographicBoundingBox") {
                switch (xreader.Name) {
                case "westBoundLongitude":
                    minLon = xreader.ReadElementContentAsDouble();
                    break;
                case "eastBoundLongitude":
                    maxLon = xreader.ReadElementContentAsDouble();
                    break;
                case "southBoundLatitude":
                    minLat = xreader.ReadElementContentAsDouble();
                    break;
                case "northBoundLatitude":
                    maxLat = xreader.ReadElementContentAsDouble();
                    break;
                default:
                    xreader.Skip();
                    break;
                }
            xreader.MoveToContent();
            }
            // Moves past the EX_GeographicBoundingBox end tag.
            xreader.Read();
            try {
                return new LatLonBounds(minLon, maxLon, maxLat, minLat);
            } catch (Exception) {
                GLog.LogWarning("Layer has invalid LatLonBoundingBox: w={0}, e={1}, n={2}, s={3}", minLon, maxLon, maxLat, minLat);
                return LatLonBounds.All;
            }
        }

        /// <summary>
        /// Adds one projected bounding box to the collection. Coordinate attribute names must match
        /// exactly, while "srs" and "crs" match in any case, covering both the older and newer
        /// attribute names. NaN marks a coordinate that was never read.
        /// </summary>
        static void AddCRSBoundingBox(ICollection<MapCRSBounds> CRSBounds, XmlReader xreader, MMRVersion version, bool strictAxisOrdering) {
            double minX = Double.NaN;
            double maxX = Double.NaN;
            double minY = Double.NaN;
            double maxY = Double.NaN;
            string crs = null;
            while (xreader.MoveToNextAttribute()) {
                if (xreader.Name == "minx") {
                    minX = xreader.ReadContentAsDouble();
                } else if (xreader.Name == "maxx") {
                    maxX = xreader.ReadContentAsDouble();
                } else if (xreader.Name == "miny") {
                    minY = xreader.ReadContentAsDouble();
                } else if (xreader.Name == "maxy") {
                    maxY = xreader.ReadContentAsDouble();
                } else if (xreader.Name.Equals("srs", StringComparison.InvariantCultureIgnoreCase) ||
                       xreader.Name.Equals("crs", StringComparison.InvariantCultureIgnoreCase)) {
                    crs = xreader.ReadContentAsString();
                }
            }
            // The reader moves past the element before the early returns, so a box missing its CRS
            // or a coordinate is dropped without upsetting the layer walk.
            xreader.Read();
            if (String.IsNullOrWhiteSpace(crs))
                return;
            if (Double.IsNaN(minX) || Double.IsNaN(maxX) || Double.IsNaN(minY) || Double.IsNaN(maxY))
                return;

            // From 1.3.0 on, when strict ordering is requested and WMSUtils reports the CRS as
            // latitude-first, the file's x values are latitudes and are swapped. For example
            // minx=-90 miny=-180 maxx=90 maxy=180 becomes minX=-180 minY=-90 maxX=180 maxY=90.
            if ((version.Major > 1 || (version.Major == 1 && version.Minor >= 3))) {
                if (WMSUtils.CRSIsLatLonAxisOrder(crs) && strictAxisOrdering) {
                    var t = minX; minX = minY; minY = t;
                    t = maxY; maxY = maxX; maxX = t;
                }
            }
            // Only one box is kept per CRS string; a later box replaces an earlier one.
            var item = CRSBounds.FirstOrDefault(x => x.CRS == crs);
            if (item != null)
                CRSBounds.Remove(item);
            CRSBounds.Add(new MapCRSBounds(crs, minX, maxX, minY, maxY));
        }


    }
}
