/*
 * Holds a location collection whose reference is fixed at construction.
 */
using MapControl;

namespace GeodeWPF.Model
{
  public class FixedMapPolyline
  {
    public FixedMapPolyline(LocationCollection locations) => this.Locations = locations;

    public LocationCollection Locations { get; }
  }
}
