/*
 * A read-only view over an ObservableCollectionEx. It re-raises the list's Clearing event as its
 * own and delivers collection changes to each handler, on that handler's thread when its target is
 * a DispatcherObject owned by another thread. The base class raises OnCollectionChanged when the
 * wrapped list changes; the override replaces the plain raise with per-handler marshalling at
 * DispatchedEventPriority.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace GeodeWPF.Utils
{
    [Serializable()]
    public class ReadOnlyObservableCollectionEx<T> : ReadOnlyObservableCollection<T>
    {
        public event EventHandler<EventArgs> Clearing;
        protected override event NotifyCollectionChangedEventHandler CollectionChanged;

        public DispatcherPriority DispatchedEventPriority { get; set; }

        /// <summary>
        /// Through this subscription the wrapped list holds a reference to the view for as long as
        /// the subscription lasts.
        /// </summary>
        public ReadOnlyObservableCollectionEx(ObservableCollectionEx<T> list)
            : base(list)
        {
            // 削除ハンドラを呼び出す追加
            list.Clearing += new EventHandler<EventArgs>(list_Clearing);
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }

        /// <summary>
        /// Handlers receive this view as sender, not the wrapped list; cross-thread handlers are
        /// called through Invoke, which waits for them.
        /// </summary>
        protected void list_Clearing(object sender, EventArgs e)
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
                        disp.Dispatcher.Invoke(DispatchedEventPriority, handler, this, new object[] { e });
                    }
                    else
                    {
                        handler(this, e);
                    }
                }
            }
        }

        /// <summary>
        /// Runs each subscriber of the protected CollectionChanged event in turn, moving
        /// cross-thread DispatcherObject targets onto their own dispatcher.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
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
}
