/*
 * Carries a single map container to event handlers; the map is fixed when the object is
 * constructed.
 */
using GeodeWPF.Model;
using System;

namespace GeodeWPF
{
    public class ShowMapInfoEventArgs : EventArgs
    {
        public ShowMapInfoEventArgs(MapContainer map)
        {
            Map = map;
        }

        public MapContainer Map { get; protected set; }
    }
}
