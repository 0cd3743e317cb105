// Stand-in for Syncfusion SfDataGrid (Syncfusion.SfDataGrid.XForms): holds ItemsSource and builds its View with LINQ
// (sort by SortColumnDescriptions/SortComparers, group by GroupColumnDescriptions with groups ordered by key, caption
// summaries, expand/collapse, deferred refresh, follows collection changes); keeps the row-index model in DisplayRows
// and raises the events a finger would through the headless driver hooks SendTapped, SendLongPressed and SendSwipe
// (which realises RightSwipeTemplate into SwipeView, a logical child). No drawing, no measuring.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.Data;
using Xamarin.Forms;
using ListSortDirection = Syncfusion.Data.ListSortDirection;
using Templates = Syncfusion.ListView.XForms.Templates;

namespace Syncfusion.SfDataGrid.XForms
{
    /// <summary>
    /// ItemsSource, the sort, group and comparer collections, LiveDataUpdateMode and source
    /// collection changes all call view.Refresh. Rebuild, the callback handed to the view, sorts
    /// the items, builds the Group tree through Fill, stores Records and TopLevelGroup on the view,
    /// and re-hooks item PropertyChanged when live updates are on. BuildRows then flattens the
    /// result into rows. Collapsed groups are remembered by Path, so they stay collapsed across
    /// rebuilds, while expanding or collapsing only reruns BuildRows. SelectedItem and
    /// SelectedItems are kept in step by each other's change handlers.
    /// </summary>
    [ContentProperty("Columns")]
    public class SfDataGrid : Layout<View>
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfDataGrid),
            null, propertyChanged: (b, o, n) => ((SfDataGrid)b).OnItemsSourceChanged(o, n));

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfDataGrid),
            null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfDataGrid)b).OnSelectedItemChanged(n));

        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(SfDataGrid),
            SelectionMode.None, propertyChanged: (b, o, n) => ((SfDataGrid)b).OnSelectionModeChanged((SelectionMode)n));

        readonly CollectionViewAdv view;
        readonly HashSet<string> collapsed = new HashSet<string>();
        readonly List<INotifyPropertyChanged> tracked = new List<INotifyPropertyChanged>();
        List<object> rows = new List<object> { null };
        GridSummaryRow captionSummaryRow;
        LiveDataUpdateMode liveDataUpdateMode;

        public SfDataGrid()
        {
            view = new CollectionViewAdv(Rebuild);
            GroupColumnDescriptions.CollectionChanged += (s, e) => View?.Refresh();
            SortColumnDescriptions.CollectionChanged += (s, e) => View?.Refresh();
            SortComparers.CollectionChanged += (s, e) => View?.Refresh();
            SelectedItems.CollectionChanged += (s, e) =>
            {
                if (SelectedItem == null || !SelectedItems.Contains(SelectedItem))
                {
                    SelectedItem = SelectedItems.FirstOrDefault();
                }
            };
        }

        public event EventHandler<QueryRowHeightEventArgs> QueryRowHeight;

        public event EventHandler<GridTappedEventArgs> GridTapped;

        public event EventHandler<GridLongPressedEventArgs> GridLongPressed;

        public event EventHandler<GridSelectionChangedEventArgs> SelectionChanged;

        public event EventHandler<SwipeStartedEventArgs> SwipeStarted;

        public event EventHandler<SwipingEventArgs> Swiping;

        public event EventHandler<SwipeEndedEventArgs> SwipeEnded;

        public event EventHandler<GroupChangingEventArgs> GroupExpanding;

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public SelectionMode SelectionMode
        {
            get { return (SelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        // Null while ItemsSource is null.
        public CollectionViewAdv View => ItemsSource == null ? null : view;

        // One entry per row index: null for the header row, a Group for a caption (summary) row, a RecordEntry for a record.
        public IReadOnlyList<object> DisplayRows => rows;

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public object CurrentItem { get; set; }

        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();

        public bool AutoGenerateColumns { get; set; } = true;

        public ObservableCollection<GroupColumnDescription> GroupColumnDescriptions { get; } = new ObservableCollection<GroupColumnDescription>();

        public ObservableCollection<SortColumnDescription> SortColumnDescriptions { get; } = new ObservableCollection<SortColumnDescription>();

        public ObservableCollection<SortComparer> SortComparers { get; } = new ObservableCollection<SortComparer>();

        public GridSummaryRow CaptionSummaryRow
        {
            get { return captionSummaryRow; }
            set
            {
                captionSummaryRow = value;
                view.TopLevelGroup?.UpdateCaptionSummaries();
            }
        }

        public DataTemplate CaptionSummaryTemplate { get; set; }

        public DataTemplate RightSwipeTemplate { get; set; }

        /// <summary>
        /// Stored only: SendSwipe realises RightSwipeTemplate alone, whereas the real grid shows
        /// this template for a swipe in the other direction.
        /// </summary>
        public DataTemplate LeftSwipeTemplate { get; set; }

        // The view realised from RightSwipeTemplate by the last swipe (a logical child); null when no row is swiped.
        public View SwipeView { get; private set; }

        public DataGridStyle GridStyle { get; set; } = new DataGridStyle();

        public LiveDataUpdateMode LiveDataUpdateMode
        {
            get { return liveDataUpdateMode; }
            set
            {
                liveDataUpdateMode = value;
                View?.Refresh();
            }
        }

        public bool AllowGroupExpandCollapse { get; set; }

        public bool AllowSwiping { get; set; }

        public double MaxSwipeOffset { get; set; } = 200;

        public bool ShowRowHeader { get; set; }

        public double RowHeight { get; set; } = 50;

        public double HeaderRowHeight { get; set; } = 50;

        /// <summary>
        /// Returns a completed task and moves nothing, whereas the real grid scrolls the row at
        /// that index into view.
        /// </summary>
        public Task ScrollToRowIndex(int rowIndex, bool canAnimate = false, ScrollToPosition position = ScrollToPosition.Start)
        {
            return Task.CompletedTask;
        }

        public void ResetSwipeOffset()
        {
            SwipeView = Templates.Detach(this, SwipeView);
        }

        public void ExpandAllGroup()
        {
            collapsed.Clear();
            SetExpanded(AllGroups(), true);
        }

        public void CollapseGroupsAtLevel(int level)
        {
            SetExpanded(AllGroups().Where(g => g.Level == level), false);
        }

        public void ExpandGroup(Group group)
        {
            SetExpanded(new[] { group }.Concat(AllGroups().Where(g => g.Path == group.Path)), true);
        }

        public void CollapseGroup(Group group)
        {
            SetExpanded(new[] { group }.Concat(AllGroups().Where(g => g.Path == group.Path)), false);
        }

        // Driver hook: a tap on a record's row (rowData = the item), or on a group's caption row (rowData = the Group),
        // which expands or collapses it when AllowGroupExpandCollapse is on.
        public void SendTapped(object rowData)
        {
            GridTapped?.Invoke(this, new GridTappedEventArgs { RowData = rowData });
            if (rowData is Group group)
            {
                if (AllowGroupExpandCollapse && group.IsExpanded)
                {
                    CollapseGroup(group);
                }
                else if (AllowGroupExpandCollapse)
                {
                    var args = new GroupChangingEventArgs { Group = group };
                    GroupExpanding?.Invoke(this, args);
                    if (!args.Cancel)
                    {
                        ExpandGroup(group);
                    }
                }
                return;
            }
            CurrentItem = rowData;
            Templates.Select(SelectedItems, SelectionMode, rowData, out var added, out var removed);
            if (added.Count + removed.Count > 0)
            {
                SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs { AddedItems = added, RemovedItems = removed });
            }
        }

        // Driver hook: a long press on a record's row.
        public void SendLongPressed(object rowData)
        {
            GridLongPressed?.Invoke(this, new GridLongPressedEventArgs { RowData = rowData });
        }

        // Driver hook: a right swipe on a record's row; false when swiping is off or a SwipeStarted handler cancels it.
        public bool SendSwipe(object rowData)
        {
            int index = this.ResolveToRowIndex(rowData);
            var started = new SwipeStartedEventArgs { RowData = rowData, RowIndex = index };
            if (AllowSwiping)
            {
                SwipeStarted?.Invoke(this, started);
            }
            if (!AllowSwiping || started.Cancel)
            {
                return false;
            }
            ResetSwipeOffset();
            Swiping?.Invoke(this, new SwipingEventArgs { RowData = rowData, RowIndex = index });
            SwipeView = Templates.Attach(this, RightSwipeTemplate, rowData);
            SwipeEnded?.Invoke(this, new SwipeEndedEventArgs { RowData = rowData, RowIndex = index });
            return true;
        }

        internal int IndexOfRow(Func<object, bool> match)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                if (match(rows[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
        }

        void OnItemsSourceChanged(object old, object now)
        {
            if (old is INotifyCollectionChanged o)
            {
                o.CollectionChanged -= OnSourceCollectionChanged;
            }
            if (now is INotifyCollectionChanged n)
            {
                n.CollectionChanged += OnSourceCollectionChanged;
            }
            view.Refresh();
        }

        void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            view.Refresh();
        }

        void OnSelectedItemChanged(object item)
        {
            if (item == null)
            {
                SelectedItems.Clear();
            }
            else if (!SelectedItems.Contains(item))
            {
                if (SelectionMode != SelectionMode.Multiple)
                {
                    SelectedItems.Clear();
                }
                SelectedItems.Add(item);
            }
        }

        void OnSelectionModeChanged(SelectionMode mode)
        {
            if (mode == SelectionMode.None)
            {
                SelectedItems.Clear();
            }
        }

        void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string name = e.PropertyName;
            if (LiveDataUpdateMode == LiveDataUpdateMode.AllowDataShaping
                && (SortColumnDescriptions.Any(d => d.ColumnName == name) || GroupColumnDescriptions.Any(d => d.ColumnName == name)))
            {
                view.Refresh();
            }
            else if (captionSummaryRow != null && captionSummaryRow.SummaryColumns.Any(c => c.MappingName == name))
            {
                view.TopLevelGroup?.UpdateCaptionSummaries();
            }
        }

        void Rebuild()
        {
            var items = (ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            IOrderedEnumerable<object> ordered = null;
            foreach (var d in SortColumnDescriptions)
            {
                string name = d.ColumnName;
                bool desc = d.SortDirection == ListSortDirection.Descending;
                var cmp = SortComparers.FirstOrDefault(c => c.PropertyName == name)?.Comparer;
                if (cmp is ISortDirection direction)
                {
                    direction.SortDirection = d.SortDirection;
                    desc = false;
                }
                cmp ??= Comparer<object>.Create((x, y) => Comparer<object>.Default.Compare(Value(x, name), Value(y, name)));
                ordered = ordered == null
                    ? (desc ? items.OrderByDescending(x => x, cmp) : items.OrderBy(x => x, cmp))
                    : (desc ? ordered.ThenByDescending(x => x, cmp) : ordered.ThenBy(x => x, cmp));
            }
            var sorted = ordered?.ToList() ?? items;
            var records = new List<RecordEntry>();
            Group top = null;
            if (GroupColumnDescriptions.Count == 0)
            {
                records.AddRange(sorted.Select(x => new RecordEntry { Data = x }));
            }
            else
            {
                top = new Group { Summarize = Summarize };
                Fill(top, sorted, records);
                top.UpdateCaptionSummaries();
            }
            view.Records = records;
            view.TopLevelGroup = top;
            foreach (var t in tracked)
            {
                t.PropertyChanged -= OnItemPropertyChanged;
            }
            tracked.Clear();
            if (LiveDataUpdateMode != LiveDataUpdateMode.Default)
            {
                tracked.AddRange(items.OfType<INotifyPropertyChanged>());
                tracked.ForEach(t => t.PropertyChanged += OnItemPropertyChanged);
            }
            BuildRows();
        }

        void Fill(Group parent, List<object> items, List<RecordEntry> records)
        {
            if (parent.Level == GroupColumnDescriptions.Count)
            {
                foreach (var x in items)
                {
                    var record = new RecordEntry { Data = x, Parent = parent };
                    parent.Records.Add(record);
                    records.Add(record);
                }
                return;
            }
            string name = GroupColumnDescriptions[parent.Level].ColumnName;
            var groups = items.GroupBy(x => Value(x, name));
            bool desc = SortColumnDescriptions.Any(d => d.ColumnName == name && d.SortDirection == ListSortDirection.Descending);
            foreach (var g in desc ? groups.OrderByDescending(g => g.Key, Comparer<object>.Default) : groups.OrderBy(g => g.Key, Comparer<object>.Default))
            {
                var group = new Group { Key = g.Key, Level = parent.Level + 1, Parent = parent, Summarize = Summarize };
                group.IsExpanded = !collapsed.Contains(group.Path);
                parent.Groups.Add(group);
                Fill(group, g.ToList(), records);
            }
        }

        SummaryDetails Summarize(Group group)
        {
            if (captionSummaryRow == null)
            {
                return null;
            }
            var data = group.AllRecords.Select(r => r.Data).ToList();
            var details = new SummaryDetails();
            foreach (var column in captionSummaryRow.SummaryColumns)
            {
                var value = new SummaryValue { Name = column.Name };
                var names = (column.Format ?? "").Split('{').Skip(1).Select(p => p.Split('}', ':')[0])
                    .Where(n => n == "Count" || n == "Sum" || n == "Min" || n == "Max" || n == "Average").ToList();
                if (names.Count == 0)
                {
                    names.Add(column.SummaryType == SummaryType.CountAggregate ? "Count" : "Sum");
                }
                var numbers = names.Any(n => n != "Count")
                    ? data.Select(x => Value(x, column.MappingName)).Where(v => v != null).Select(v => Convert.ToDouble(v)).DefaultIfEmpty(0).ToList()
                    : null;
                foreach (var n in names)
                {
                    double result = n == "Sum" ? numbers.Sum() : n == "Min" ? numbers.Min() : n == "Max" ? numbers.Max() : n == "Average" ? numbers.Average() : 0;
                    value.AggregateValues[n] = n == "Count" ? data.Count
                        : column.SummaryType == SummaryType.Int32Aggregate && n != "Average" ? (object)Convert.ToInt32(result) : result;
                }
                details.SummaryValues.Add(value);
            }
            return details;
        }

        IEnumerable<Group> AllGroups()
        {
            var stack = new Stack<Group>(view.Groups);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                yield return g;
                g.Groups.ForEach(stack.Push);
            }
        }

        void SetExpanded(IEnumerable<Group> groups, bool expanded)
        {
            foreach (var g in groups.ToList())
            {
                g.IsExpanded = expanded;
                if (expanded)
                {
                    collapsed.Remove(g.Path);
                }
                else
                {
                    collapsed.Add(g.Path);
                }
            }
            BuildRows();
        }

        void BuildRows()
        {
            rows = new List<object> { null };
            if (view.TopLevelGroup == null)
            {
                rows.AddRange(view.Records);
            }
            else
            {
                AddRows(view.TopLevelGroup.Groups);
            }
            // Handlers may set Height and Handled, but nothing reads them back here, whereas the
            // real grid sizes the row from a handled event.
            for (int i = 0; i < rows.Count && QueryRowHeight != null; i++)
            {
                QueryRowHeight(this, new QueryRowHeightEventArgs { RowIndex = i, Height = i == 0 ? HeaderRowHeight : RowHeight });
            }
        }

        void AddRows(List<Group> groups)
        {
            foreach (var g in groups)
            {
                rows.Add(g);
                if (g.IsExpanded)
                {
                    if (g.Groups.Count > 0)
                    {
                        AddRows(g.Groups);
                    }
                    else
                    {
                        rows.AddRange(g.Records);
                    }
                }
            }
        }

        static object Value(object item, string path)
        {
            foreach (var name in (path ?? "").Split('.'))
            {
                item = item?.GetType().GetProperty(name)?.GetValue(item);
            }
            return item;
        }
    }
}
