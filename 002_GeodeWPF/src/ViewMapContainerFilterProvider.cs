/*
 * Holds a predicate over view map containers and raises FilterChanged with the new predicate on
 * every assignment, even when the same predicate is assigned again.
 */
using GeodeWPF.Utils;
using System;

namespace GeodeWPF
{
    /// <summary>
    /// Filters and raises a FilterChanged event
    /// </summary>
    public class ViewMapContainerFilterProvider
    {
        public event EventHandler<EventArgs<Predicate<ViewMapContainer>>> FilterChanged;
        public ViewMapContainerFilterProvider()
        {
            // Starts with a filter that accepts every container; the event also fires here, before
            // any handler can be attached.
            Filter = vmc => true;
        }

        private Predicate<ViewMapContainer> filter;
        public Predicate<ViewMapContainer> Filter
        {
            get
            {
                return filter;
            }
            set
            {
                filter = value;
                OnFilterChanged();
            }
        }

        protected void OnFilterChanged()
        {
            this.FilterChanged?.Invoke(this, new EventArgs<Predicate<ViewMapContainer>>(filter));
        }
    }
}
