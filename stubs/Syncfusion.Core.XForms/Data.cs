// Stand-in for Syncfusion.Data (the data layer under SfDataGrid): the grid's collection view (records and groups in
// display order, deferred refresh), groups with caption summaries, sort comparers; plus Syncfusion.Data.Extensions.
// The grid (Syncfusion.SfDataGrid.XForms) fills these types; it sees their internal setters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Syncfusion.SfDataGrid.XForms")]

namespace Syncfusion.Data
{
    public enum ListSortDirection
    {
        Ascending,
        Descending
    }

    public enum LiveDataUpdateMode
    {
        Default,
        AllowSummaryUpdate,
        AllowDataShaping
    }

    // The aggregates computed are those named in GridSummaryColumn.Format ({Count}, {Sum}, {Min}, {Max}, {Average});
    // with none named, CountAggregate gives Count and the others Sum.
    public enum SummaryType
    {
        CountAggregate,
        DoubleAggregate,
        Int32Aggregate
    }

    public interface ISupportInitialize
    {
        void BeginInit(bool isProgrammatic = true);

        void EndInit();
    }

    // A sort comparer implementing this is given the column's direction and must apply it itself.
    public interface ISortDirection
    {
        ListSortDirection SortDirection { get; set; }
    }

    public class SortComparer
    {
        public string PropertyName { get; set; }

        public IComparer<object> Comparer { get; set; }
    }

    public class RecordEntry
    {
        public object Data { get; internal set; }

        public Group Parent { get; internal set; }
    }

    public class SummaryValue
    {
        public string Name { get; internal set; }

        public Dictionary<string, object> AggregateValues { get; } = new Dictionary<string, object>();
    }

    public class SummaryDetails
    {
        public List<SummaryValue> SummaryValues { get; } = new List<SummaryValue>();
    }

    public class Group
    {
        internal Func<Group, SummaryDetails> Summarize;

        public object Key { get; internal set; }

        // 0 for the top-level group, 1 for the first grouping column, 2 for the second.
        public int Level { get; internal set; }

        public Group Parent { get; internal set; }

        public List<Group> Groups { get; } = new List<Group>();

        // Records of a bottom-level group; empty for a group that holds groups.
        public List<RecordEntry> Records { get; } = new List<RecordEntry>();

        public bool IsExpanded { get; internal set; } = true;

        public bool IsBottomLevel => Groups.Count == 0;

        public int ItemsCount => Records.Count + Groups.Sum(g => g.ItemsCount);

        public SummaryDetails SummaryDetails { get; internal set; }

        internal IEnumerable<RecordEntry> AllRecords => Records.Concat(Groups.SelectMany(g => g.AllRecords));

        internal string Path => Parent == null ? "" : Parent.Path + "/" + Key;

        public void UpdateCaptionSummaries()
        {
            SummaryDetails = Summarize?.Invoke(this);
            foreach (var g in Groups)
            {
                g.UpdateCaptionSummaries();
            }
        }
    }

    // The grid's View: rebuilt by the grid on Refresh unless refresh is deferred (BeginInit ... EndInit).
    public class CollectionViewAdv : ISupportInitialize
    {
        readonly Action rebuild;
        int deferCount;

        internal CollectionViewAdv(Action rebuild)
        {
            this.rebuild = rebuild;
        }

        // All records in display order (group by group when grouped).
        public List<RecordEntry> Records { get; internal set; } = new List<RecordEntry>();

        // Null when the grid is not grouped.
        public Group TopLevelGroup { get; internal set; }

        public List<Group> Groups => TopLevelGroup?.Groups ?? new List<Group>();

        public bool IsInDeferRefresh => deferCount > 0;

        public void BeginInit(bool isProgrammatic = true)
        {
            deferCount++;
        }

        public void EndInit()
        {
            if (deferCount > 0 && --deferCount == 0)
            {
                Refresh();
            }
        }

        public void Refresh()
        {
            if (deferCount == 0)
            {
                rebuild();
            }
        }
    }
}

namespace Syncfusion.Data.Extensions
{
    public static class EnumerableExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }
    }
}
