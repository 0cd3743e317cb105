/*
 * Collection whose RemoveAll deletes many items but raises a single Reset notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace TimesheetExpress.Helpers
{
    public class ObservableCollectionExt<T> : ObservableCollection<T>
    {
        public void RemoveAll(Predicate<T> predicate)
        {
            // Throws if called from a CollectionChanged handler during another change, as the
            // built-in mutators do.
            CheckReentrancy();

            // Removing from the inner Items list raises no per-item events. Each snapshot entry
            // removes one equal item, so duplicates all go.
            Items.Where(x => predicate.Invoke(x)).ToList().ForEach(item => Items.Remove(item));

            // These notifications are raised even when nothing matched.
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
