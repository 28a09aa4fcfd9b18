/*
 * Holds a map server's capabilities: descriptive, fee and contact details, the protocol version,
 * server-wide reference systems and output formats, and the data sets it offers. The collections
 * start empty rather than null, and Keywords can only be edited, not replaced.
 */
using System.Collections.Generic;
using GeodeWPF.Utils;

namespace GeodeWPF.Model
{
  public class MapServerInfo
  {
    public string Title { get; set; }

    public string Abstract { get; set; }

    public IList<string> Keywords { get; } = new List<string>();

    public string OnlineResource { get; set; }

    public string Fees { get; set; }

    public string AccessConstraints { get; set; }

    public ContactInfo Contact { get; set; }

    public MMRVersion ProtocolVersion { get; set; }

    public ICollection<string> GlobalSRS { get; set; } = new List<string>();

    public ICollection<string> GlobalOutputFormats { get; set; } = new List<string>();

    public ICollection<MapDataSetInfo> DataSets { get; set; } = new List<MapDataSetInfo>();
  }
}
