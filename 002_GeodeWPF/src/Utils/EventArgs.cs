using System;

namespace GeodeWPF.Utils
{
    /// <summary>
    /// Event arguments that carry one item.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T item)
        {
            Item = item;
        }

        public T Item { get; }
    }
}
