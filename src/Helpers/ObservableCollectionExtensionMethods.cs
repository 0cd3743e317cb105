/*
 * LINQ helpers for ObservableCollection: one copies out the matching items, the other removes
 * them.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace TimesheetExpress.Helpers
{
    public static class ObservableCollectionExtensionMethods
    {
        /// <summary>
        /// Returns a new list, so later changes to the collection don't alter it.
        /// </summary>
        public static List<T> GetItems<T>(this ObservableCollection<T> observableCollection, System.Func<T, bool> condition)
        {
            return observableCollection.Where(condition).ToList();
        }

        public static int RemoveAll<T>(this ObservableCollection<T> observableCollection, System.Func<T, bool> condition)
        {
            // ToList takes the matches first, so removing can't break the enumeration. Count then
            // calls Remove once per match and counts the true results; each removal raises its own
            // CollectionChanged.
            return observableCollection.Where(condition).ToList().Count(observableCollection.Remove);
        }
    }
}
