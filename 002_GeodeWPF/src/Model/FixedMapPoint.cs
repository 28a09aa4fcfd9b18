/*
 * Holds one location, set once in the constructor.
 */
using MapControl;

namespace GeodeWPF.Model
{
  public class FixedMapPoint
  {
    public FixedMapPoint(Location location) => this.Location = location;

    public Location Location { get; }
  }
}
