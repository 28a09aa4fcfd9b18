/*
 * Exposes the current map extents and an event for their changes.
 */
using System;

namespace GeodeWPF.Common
{
    public interface IMapExtentsProvider
    {
        MapExtents MapExtents { get; }

        event EventHandler<MapExtentsChangedEventArgs> MapExtentsChanged;
    }
}
