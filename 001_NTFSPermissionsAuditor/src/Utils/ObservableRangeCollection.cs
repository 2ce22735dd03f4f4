/*
 * Adds many items with a single change notification instead of one per item. AddRange suppresses
 * collection-changed events while it fills the inner list. It then raises Count, the indexer and a
 * single Reset notification, so bound views refresh once.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace NTFSPermissionsAuditor.Utils
{
    public sealed class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Guards the suppression flag. The lock is re-entrant, so the OnCollectionChanged call
        /// made inside AddRange's lock does not block.
        /// </summary>
        readonly object locked = new object();
        bool disableOnChangeEvent;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            lock (locked)
            {
                if (!this.disableOnChangeEvent)
                    base.OnCollectionChanged(e);
            }
        }

        public void AddRange(IEnumerable<T> collection, bool clearOld = false)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));

            lock (locked)
            {
                this.disableOnChangeEvent = true;
                // ClearItems raises its own Reset, which the flag swallows.
                if (clearOld)
                    this.ClearItems();

                foreach (var item in collection)
                    this.Items.Add(item);
                // Even an empty range ends in a Reset notification.
                this.disableOnChangeEvent = false;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
