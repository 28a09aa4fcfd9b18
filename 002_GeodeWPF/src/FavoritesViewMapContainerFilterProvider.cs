/*
 * Narrows another map-container filter to entries that are favorites or hold a favorite at any
 * depth below them, and those entries must still pass the wrapped filter.
 */
using System;
using GeodeWPF.Model;

namespace GeodeWPF
{
    internal class FavoritesViewMapContainerFilterProvider : ViewMapContainerFilterProvider
    {
        ViewMapContainerFilterProvider srcProvider;

        private bool ContainsFavorite(MapContainer mc)
        {
            foreach (MapContainer mapContainer in mc.Children)
            {
                if (mapContainer.IsFavorite || ContainsFavorite(mapContainer))
                    return true;
            }
            return false;
        }

        public FavoritesViewMapContainerFilterProvider(ViewMapContainerFilterProvider src)
        {
            srcProvider = src;
            srcProvider.FilterChanged += srcProvider_FilterChanged;
            Filter = vmc => (vmc.Container.IsFavorite || ContainsFavorite(vmc.Container)) &&
                srcProvider.Filter(vmc);
        }

        /// <summary>
        /// Re-raises the wrapped provider's change so listeners reapply this combined filter.
        /// </summary>
        void srcProvider_FilterChanged(object sender, Utils.EventArgs<Predicate<ViewMapContainer>> e)
        {
            OnFilterChanged();
        }
    }
}
