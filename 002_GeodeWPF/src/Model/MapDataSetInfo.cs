using System;
using System.Collections.Generic;
using GeodeWPF.Utils;

namespace GeodeWPF.Model
{
  /// <summary>
  /// Description of one dataset that a map server offers.
  /// </summary>
  [Serializable]
  public class MapDataSetInfo
  {
    private string _title;

    public string ID { get; set; }

    public string Title
    {
      get => this._title;
      // Line breaks in a title become spaces, so the title stays on one line.
      set => this._title = value?.Replace("\n", " ");
    }

    public string Abstract { get; set; }

    public IList<string> Keywords { get; } = (IList<string>) new List<string>();

    public LatLonBounds GeoBounds { get; set; }

    public ICollection<MapCRSBounds> CRSBounds { get; set; } = (ICollection<MapCRSBounds>) new List<MapCRSBounds>();

    public ICollection<string> DataSRS { get; set; } = (ICollection<string>) new List<string>();

    public ICollection<string> DataOutputFormats { get; set; } = (ICollection<string>) new List<string>();

    /// <summary>
    /// Copies the collections into new lists, but LatLonBounds is copied by reference.
    /// </summary>
    public virtual void Assign(MapDataSetInfo src)
    {
      this.ID = src.ID;
      this.Title = src.Title;
      this.Abstract = src.Abstract;
      this.Keywords.Clear();
      this.Keywords.AddRange<string>((IEnumerable<string>) src.Keywords);
      this.GeoBounds = src.GeoBounds;
      this.CRSBounds = (ICollection<MapCRSBounds>) new List<MapCRSBounds>((IEnumerable<MapCRSBounds>) src.CRSBounds);
      this.DataSRS = (ICollection<string>) new List<string>((IEnumerable<string>) src.DataSRS);
      this.DataOutputFormats = (ICollection<string>) new List<string>((IEnumerable<string>) src.DataOutputFormats);
    }
  }
}
