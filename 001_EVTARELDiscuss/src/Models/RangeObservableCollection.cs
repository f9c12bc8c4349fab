/*
 * An ObservableCollection that replaces, appends or inserts many items as a single batch. Each
 * method first copies the input into a list, writes it straight into the protected Items list so
 * no per-item events fire, then raises Count and indexer property changes and one Reset collection
 * change. Bound views therefore refresh once per batch instead of once per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace EVTAREL.Discuss.Models
{
    public sealed class RangeObservableCollection<T> : ObservableCollection<T>
    {
        public RangeObservableCollection()
            : base()
        {
        }

        public RangeObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        public void ReplaceRange(IEnumerable<T> items)
        {
            // Follows the base-class rule that blocks changing the collection from inside a
            // CollectionChanged handler while other handlers are attached.
            CheckReentrancy();
            // Copying before Clear lets the caller pass this same collection as the source without
            // enumerating a list that is being emptied. Null counts as empty, so
            // ReplaceRange(null) simply clears the collection.
            var materialized = items != null ? new List<T>(items) : new List<T>();
            Items.Clear();
            for (int i = 0; i < materialized.Count; i++)
            {
                Items.Add(materialized[i]);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            // "Item[]" is the indexer property name that bindings listen on to learn that element
            // values changed.
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            // Reset carries no item details, so listeners must re-read the whole list.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void AddRange(IEnumerable<T> items)
        {
            if (items == null) return;
            var materialized = new List<T>(items);
            if (materialized.Count == 0) return;
            // A single item goes through the normal Add, which raises an exact Add event instead
            // of a Reset.
            if (materialized.Count == 1)
            {
                Add(materialized[0]);
                return;
            }

            CheckReentrancy();
            for (int i = 0; i < materialized.Count; i++)
            {
                Items.Add(materialized[i]);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void InsertRange(int index, IEnumerable<T> items)
        {
            if (items == null) return;
            var materialized = new List<T>(items);
            if (materialized.Count == 0) return;
            // The index is clamped into [0, Count]. With Count 3, index 10 appends at 3 and index
            // -2 inserts at 0; inserting at index + i keeps the batch in its original order.
            if (index < 0) index = 0;
            if (index > Count) index = Count;

            CheckReentrancy();
            for (int i = 0; i < materialized.Count; i++)
            {
                Items.Insert(index + i, materialized[i]);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
