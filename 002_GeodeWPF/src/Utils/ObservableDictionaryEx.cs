/*
 * Wraps a Dictionary and raises change notifications for every write. Each handler whose target is
 * a WPF DispatcherObject on another thread is run on that object's thread and waited for. Writes
 * go through Insert, Remove, Clear or AddRange; each raises PropertyChanged for Count, Item[],
 * Keys and Values, then one CollectionChanged, and Insert also raises PropertyChanged named after
 * the key. Reads pass straight through to the inner dictionary.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows.Threading;

namespace GeodeWPF.Utils
{
    [Serializable()]
    public class ObservableDictionaryEx<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        #region Private Constants
        /// <summary>
        /// Property names reported on every change; "Item[]" is the name WPF bindings watch for
        /// indexer changes.
        /// </summary>
        private const string CountString = "Count";
        private const string IndexerName = "Item[]";
        private const string KeysName = "Keys";
        private const string ValuesName = "Values";
        #endregion

        #region Private Fields
        /// <summary>
        /// The inner store; each constructor creates a Dictionary, and AddRange replaces it when it
        /// is empty.
        /// </summary>
        private IDictionary<TKey, TValue> _Dictionary;
        #endregion

        #region Protected Properties
        protected IDictionary<TKey, TValue> Dictionary
        {
            get { return _Dictionary; }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Priority for marshalled handler calls; each constructor sets DataBind.
        /// </summary>
        public DispatcherPriority DispatchedEventPriority { get; set; }
        #endregion

        #region Public Constructors
        public ObservableDictionaryEx()
        {
            _Dictionary = new Dictionary<TKey, TValue>();
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }
        public ObservableDictionaryEx(IDictionary<TKey, TValue> dictionary)
        {
            _Dictionary = new Dictionary<TKey, TValue>(dictionary);
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }
        public ObservableDictionaryEx(IEqualityComparer<TKey> comparer)
        {
            _Dictionary = new Dictionary<TKey, TValue>(comparer);
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }
        public ObservableDictionaryEx(int capacity)
        {
            _Dictionary = new Dictionary<TKey, TValue>(capacity);
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }
        public ObservableDictionaryEx(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
        {
            _Dictionary = new Dictionary<TKey, TValue>(dictionary, comparer);
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }
        public ObservableDictionaryEx(int capacity, IEqualityComparer<TKey> comparer)
        {
            _Dictionary = new Dictionary<TKey, TValue>(capacity, comparer);
            DispatchedEventPriority = DispatcherPriority.DataBind;
        }
        #endregion

        #region IDictionary<TKey,TValue> Members
        public void Add(TKey key, TValue value)
        {
            // Throws if the key already exists; see Insert.
            Insert(key, value, true);
        }

        public bool ContainsKey(TKey key)
        {
            return Dictionary.ContainsKey(key);
        }

        public ICollection<TKey> Keys
        {
            get { return Dictionary.Keys; }
        }

        public bool Remove(TKey key)
        {
            // A null key throws here, before the inner dictionary is touched.
            if (key == null) throw new ArgumentNullException("key");

            TValue value;
            // The value is read before removal so the Remove event can carry the pair that was
            // stored.
            Dictionary.TryGetValue(key, out value);
            var removed = Dictionary.Remove(key);

            if (removed)
                OnCollectionChanged(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, value));

            return removed;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return Dictionary.TryGetValue(key, out value);
        }

        public ICollection<TValue> Values
        {
            get { return Dictionary.Values; }
        }

        public TValue this[TKey key]
        {
            get
            {
                TValue _value;
                // A missing key returns default(TValue), e.g. null or 0, instead of throwing; the
                // setter inserts or replaces through Insert.
                return TryGetValue(key, out _value) ? _value : default(TValue);
            }
            set
            {
                Insert(key, value, false);
            }
        }
        #endregion

        #region ICollection<KeyValuePair<TKey,TValue>> Members
        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Insert(item.Key, item.Value, true);
        }

        public void Clear()
        {
            // Clearing an empty dictionary raises nothing; otherwise one Reset notification
            // follows, without the removed items.
            if (Dictionary.Count > 0)
            {
                Dictionary.Clear();
                OnCollectionChanged();
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return Dictionary.Contains(item);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            Dictionary.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return Dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return Dictionary.IsReadOnly; }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes by key alone; the item's value is not compared with the stored one.
            return Remove(item.Key);
        }
        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return Dictionary.GetEnumerator();
        }
        #endregion

        #region IEnumerable Members
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)Dictionary).GetEnumerator();
        }
        #endregion

        #region INotifyCollectionChanged Members
        [field: NonSerialized()]
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        #endregion

        #region INotifyPropertyChanged Members
        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Public Methods
        public void AddRange(IDictionary<TKey, TValue> items)
        {
            if (items == null) throw new ArgumentNullException("items");

            if (items.Count > 0)
            {
                if (Dictionary.Count > 0)
                {
                    // Every key is checked before any is added, so a clash throws and leaves the
                    // dictionary unchanged.
                    if (items.Keys.Any((k) => Dictionary.ContainsKey(k)))
                        throw new ArgumentException("An item with the same key has already been added.");
                    else
                        foreach (var item in items) Dictionary.Add(item);
                }
                else
                    _Dictionary = new Dictionary<TKey, TValue>(items, (_Dictionary as Dictionary<TKey, TValue>)?.Comparer);

                // A single Add notification lists every pair. When the dictionary was empty it was
                // rebuilt from items just above, keeping the current key comparer.
                OnCollectionChanged(NotifyCollectionChangedAction.Add, items.ToArray());
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Shared by both Add overloads and the indexer setter. With add true an existing key
        /// throws. With add false, a value that Equals the stored one raises nothing, and a
        /// different value is replaced with a Replace event carrying the new and old pairs. A new
        /// key is added with an Add event. Both paths then raise PropertyChanged named by
        /// key.ToString(), e.g. "42" for key 42.
        /// </summary>
        private void Insert(TKey key, TValue value, bool add)
        {
            if (key == null) throw new ArgumentNullException("key");

            TValue item;
            if (Dictionary.TryGetValue(key, out item))
            {
                if (add) throw new ArgumentException("An item with the same key has already been added.");
                if (Equals(item, value)) return;
                Dictionary[key] = value;

                OnCollectionChanged(NotifyCollectionChangedAction.Replace, new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, item));
                OnPropertyChanged(key.ToString());
            }
            else
            {
                Dictionary[key] = value;

                OnCollectionChanged(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value));
                OnPropertyChanged(key.ToString());
            }
        }

        /// <summary>
        /// These four names cover what every change affects: the count, the indexer, and the key
        /// and value views.
        /// </summary>
        private void OnPropertyChanged()
        {
            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            OnPropertyChanged(KeysName);
            OnPropertyChanged(ValuesName);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        private void OnCollectionChanged()
        {
            OnPropertyChanged();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, KeyValuePair<TKey, TValue> changedItem)
        {
            OnPropertyChanged();
            // The index given in these events is always 0, not the item's position in enumeration
            // order.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, changedItem, 0));
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, KeyValuePair<TKey, TValue> newItem, KeyValuePair<TKey, TValue> oldItem)
        {
            OnPropertyChanged();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItem, oldItem, 0));
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, System.Collections.IList newItems)
        {
            OnPropertyChanged();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItems, 0));
        }

        /// <summary>
        /// A handler runs directly unless its target is a DispatcherObject on another thread, in
        /// which case Invoke runs it on that thread and waits. Handlers with no DispatcherObject
        /// target, such as static methods, run on the caller's thread.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            var eh = PropertyChanged;
            if (eh != null)
            {
                var delegates = eh.GetInvocationList();
                foreach (PropertyChangedEventHandler handler in delegates)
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
        /// Same per-handler marshalling as OnPropertyChanged; unlike ObservableCollectionEx, no
        /// reentrancy block is held here.
        /// </summary>
        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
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
        #endregion
    }
}
