// Stand-in for Syncfusion.DataSource (Syncfusion.DataSource.Portable): the SfListView's DataSource, whose DisplayItems
// are the source's items ordered by its SortDescriptors; follows the source's collection changes.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Syncfusion.DataSource
{
    public enum ListSortDirection
    {
        Ascending,
        Descending
    }

    public class SortDescriptor
    {
        public string PropertyName { get; set; }

        public ListSortDirection Direction { get; set; }

        public IComparer<object> Comparer { get; set; }
    }

    public class DataSource
    {
        object source;
        List<object> displayItems;

        public DataSource()
        {
            SortDescriptors.CollectionChanged += (s, e) => displayItems = null;
        }

        public ObservableCollection<SortDescriptor> SortDescriptors { get; } = new ObservableCollection<SortDescriptor>();

        public object Source
        {
            get { return source; }
            set
            {
                if (source is INotifyCollectionChanged old)
                {
                    old.CollectionChanged -= OnSourceChanged;
                }
                source = value;
                if (source is INotifyCollectionChanged now)
                {
                    now.CollectionChanged += OnSourceChanged;
                }
                displayItems = null;
            }
        }

        public IList<object> DisplayItems => displayItems ??= Build();

        void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            displayItems = null;
        }

        /// <summary>
        /// DisplayItems holds only the sorted items here, with no filtering or grouping, unlike
        /// Syncfusion's DataSource, whose display items also follow its Filter and
        /// GroupDescriptors.
        /// </summary>
        List<object> Build()
        {
            var items = (source as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
            IOrderedEnumerable<object> ordered = null;
            foreach (var d in SortDescriptors)
            {
                var name = d.PropertyName;
                var cmp = d.Comparer ?? Comparer<object>.Create((x, y) => Comparer<object>.Default.Compare(Value(x, name), Value(y, name)));
                bool desc = d.Direction == ListSortDirection.Descending;
                ordered = ordered == null
                    ? (desc ? items.OrderByDescending(x => x, cmp) : items.OrderBy(x => x, cmp))
                    : (desc ? ordered.ThenByDescending(x => x, cmp) : ordered.ThenBy(x => x, cmp));
            }
            return (ordered ?? items).ToList();
        }

        static object Value(object item, string name)
        {
            return item?.GetType().GetProperty(name)?.GetValue(item);
        }
    }
}

namespace Syncfusion.DataSource.Extensions
{
    // Placeholder: the app imports this namespace and uses nothing from it.
    public static class DataSourceExtensions
    {
    }
}
