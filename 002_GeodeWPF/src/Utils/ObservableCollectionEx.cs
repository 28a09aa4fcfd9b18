/*
 * An ObservableCollection that raises a Clearing event just before its items are removed, and that
 * delivers change notifications per subscriber. For each handler whose target is a WPF
 * DispatcherObject owned by another thread, the call runs synchronously through that object's
 * dispatcher at DispatchedEventPriority; every other handler runs on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace GeodeWPF.Utils
{
    [Serializable()]
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Event fields are not serialized, so subscribers are not written out with the items.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<EventArgs> Clearing;
        [field: NonSerialized()]
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Priority of the marshalled calls; both constructors set it to DataBind.
        /// </summary>
        public DispatcherPriority DispatchedEventPriority { get; set; }

        public ObservableCollectionEx()
        {
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }
        public ObservableCollectionEx(IEnumerable<T> collection)
            : base(collection)
        {
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }

        protected virtual void OnClearing(EventArgs e)
        {
            // The base class's reentrancy block stays held while the handlers run, as it does
            // around the base class's own notifications.
            using (BlockReentrancy())
            {
                EventHandler<EventArgs> clearing = Clearing;
                if (clearing != null)
                {
                    var delegates = clearing.GetInvocationList();
                    foreach (EventHandler<EventArgs> handler in delegates)
                    {
                        var disp = handler.Target as DispatcherObject;
                        if (disp != null && !disp.CheckAccess())
                        {
                            // Invoke waits until the handler has run on its own thread, so the
                            // handlers are called one at a time, in subscription order.
                            disp.Dispatcher.Invoke(DispatchedEventPriority, handler, this, new object[] { e });
                        }
                        else
                        {
                            handler(this, e);
                        }
                    }
                }
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            using (BlockReentrancy())
            {
                var eh = CollectionChanged;
                if (eh != null)
                {
                    var delegates = eh.GetInvocationList();
                    foreach (NotifyCollectionChangedEventHandler handler in delegates)
                    {
                        var disp = handler.Target as DispatcherObject;
                        if (disp != null && !disp.CheckAccess())
                        {
                            disp.Dispatcher.Invoke(DispatchedEventPriority, handler, this, new object[] { e });
                        }
                        else
                        {
                            handler(this, e);
                        }
                    }
                }
            }
        }

        protected override void ClearItems()
        {
            // Raised before the base class removes the items, so Clearing handlers can still read
            // them.
            OnClearing(EventArgs.Empty);
            base.ClearItems();
        }
    }
}
