/*
 * Describes one data set offered by a map server: identity, title and abstract, keywords,
 * geographic and CRS bounds, reference systems and output formats. The collections start empty
 * rather than null.
 */
using System;
using System.Collections.Generic;
using GeodeWPF.Utils;

namespace GeodeWPF.Model
{
  [Serializable]
  public class MapDataSetInfo
  {
    private string _title;

    public string ID { get; set; }

    public string Title
    {
      get => this._title;
      // Each "\n" becomes a space; a null title stays null.
      set => this._title = value?.Replace("\n", " ");
    }

    public string Abstract { get; set; }

    public IList<string> Keywords { get; } = new List<string>();

    public LatLonBounds GeoBounds { get; set; }

    public ICollection<MapCRSBounds> CRSBounds { get; set; } = new List<MapCRSBounds>();

    public ICollection<string> DataSRS { get; set; } = new List<string>();

    public ICollection<string> DataOutputFormats { get; set; } = new List<string>();

    /// <summary>
    /// The collections are copied into new lists rather than shared, so later changes to src's
    /// lists leave this copy unchanged. Keywords cannot be replaced, so it is cleared and refilled
    /// in place.
    /// </summary>
    public virtual void Assign(MapDataSetInfo src)
    {
      this.ID = src.ID;
      this.Title = src.Title;
      this.Abstract = src.Abstract;
      this.Keywords.Clear();
      this.Keywords.AddRange(src.Keywords);
      this.GeoBounds = src.GeoBounds;
      this.CRSBounds = new List<MapCRSBounds>(src.CRSBounds);
      this.DataSRS = new List<string>(src.DataSRS);
      this.DataOutputFormats = new List<string>(src.DataOutputFormats);
    }
  }
}
