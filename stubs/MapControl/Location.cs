// Stand-in for the map-control library's Location and LocationCollection.
using System.Collections.ObjectModel;

namespace MapControl
{
    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }
    }

    public class LocationCollection : ObservableCollection<Location>
    {
    }
}
