/*
 * Wraps an ObservableDictionaryEx as a read-only dictionary and re-raises its change events. The
 * constructor subscribes to the dictionary, which keeps this view reachable until Dispose
 * unsubscribes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using GeodeWPF.Utils;

namespace GeodeWPFCommon
{
    /// <summary>
    /// Read-only view of an ObservableDictionaryEx that passes on its change notifications.
    /// Dispose stops listening to the dictionary.
    /// </summary>
    public class ReadOnlyObservableDictionaryEx<TKey, TValue> : ReadOnlyDictionary<TKey, TValue>,
        INotifyCollectionChanged, INotifyPropertyChanged, IDisposable
    {
        private readonly ObservableDictionaryEx<TKey, TValue> dictionary;

        public ReadOnlyObservableDictionaryEx(ObservableDictionaryEx<TKey, TValue> dictionary)
            : base(dictionary)
        {
            this.dictionary = dictionary;
            dictionary.CollectionChanged += OnCollectionChanged;
            dictionary.PropertyChanged += OnPropertyChanged;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The arguments pass through unchanged, but the sender becomes this view rather than
            // the inner dictionary.
            CollectionChanged?.Invoke(this, e);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public void Dispose()
        {
            // Calling Dispose twice is harmless, because removing a handler that is no longer
            // attached does nothing.
            dictionary.CollectionChanged -= OnCollectionChanged;
            dictionary.PropertyChanged -= OnPropertyChanged;
        }
    }
}
