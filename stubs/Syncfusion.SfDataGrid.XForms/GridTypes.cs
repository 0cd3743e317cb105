// Stand-in for Syncfusion SfDataGrid's companion types (Syncfusion.SfDataGrid.XForms): event args, column, sort, group
// and caption-summary definitions, DataGridStyle, and the row-index helpers (GridIndexResolver, SfDataGridHelpers).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Syncfusion.Data;
using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    /// <summary>
    /// Mostly plain data holders that the grid's driver hooks fill in. ResolveToRowIndex,
    /// ResolveStartIndexOfGroup and IsCaptionSummaryRow answer row-index questions by scanning
    /// SfDataGrid.DisplayRows, so their answers change whenever the grid rebuilds its rows.
    /// </summary>
    public class GridTappedEventArgs : EventArgs
    {
        public object RowData { get; set; }
    }

    public class GridLongPressedEventArgs : EventArgs
    {
        public object RowData { get; set; }
    }

    public class GridSelectionChangedEventArgs : EventArgs
    {
        public IList<object> AddedItems { get; set; }

        public IList<object> RemovedItems { get; set; }
    }

    public class SwipeStartedEventArgs : EventArgs
    {
        public object RowData { get; set; }

        public int RowIndex { get; set; }

        public bool Cancel { get; set; }
    }

    public class SwipingEventArgs : EventArgs
    {
        public object RowData { get; set; }

        public int RowIndex { get; set; }

        public bool Cancel { get; set; }
    }

    public class SwipeEndedEventArgs : EventArgs
    {
        public object RowData { get; set; }

        public int RowIndex { get; set; }
    }

    public class QueryRowHeightEventArgs : EventArgs
    {
        public int RowIndex { get; set; }

        public double Height { get; set; }

        public bool Handled { get; set; }
    }

    public class GroupChangingEventArgs : EventArgs
    {
        public Group Group { get; set; }

        public bool Cancel { get; set; }
    }

    public class GroupColumnDescription
    {
        public string ColumnName { get; set; }
    }

    public class SortColumnDescription
    {
        public string ColumnName { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }

    public abstract class GridColumn
    {
        public string MappingName { get; set; }

        public string HeaderText { get; set; }
    }

    public class GridTextColumn : GridColumn
    {
    }

    public class GridTemplateColumn : GridColumn
    {
        public DataTemplate CellTemplate { get; set; }
    }

    public class GridSummaryColumn
    {
        public string Name { get; set; }

        public string MappingName { get; set; }

        public SummaryType SummaryType { get; set; }

        public string Format { get; set; }
    }

    [ContentProperty("SummaryColumns")]
    public class GridSummaryRow
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public bool ShowSummaryInRow { get; set; }

        public ObservableCollection<GridSummaryColumn> SummaryColumns { get; } = new ObservableCollection<GridSummaryColumn>();
    }

    // Colours a grid asks its style for; subclasses override what they change.
    public class DataGridStyle
    {
        public virtual Color GetHeaderBackgroundColor() => Color.Default;

        public virtual Color GetHeaderForegroundColor() => Color.Default;

        public virtual Color GetRecordBackgroundColor() => Color.Default;

        public virtual Color GetRecordForegroundColor() => Color.Default;

        public virtual Color GetSelectionBackgroundColor() => Color.Default;

        public virtual Color GetSelectionForegroundColor() => Color.Default;

        public virtual Color GetCaptionSummaryRowBackgroundColor() => Color.Default;

        public virtual Color GetCaptionSummaryRowForegroundColor() => Color.Default;
    }

    // Row indexes follow SfDataGrid.DisplayRows: 0 = header row, then a caption row per group followed, when the group
    // is expanded, by its subgroups or records.
    public static class GridIndexResolver
    {
        // -1 when the record is not shown (absent or inside a collapsed group).
        public static int ResolveToRowIndex(this SfDataGrid dataGrid, object rowData)
        {
            return dataGrid.IndexOfRow(r => r is RecordEntry e && (e == rowData || e.Data == rowData));
        }

        // Row index of the group's caption row, -1 when not shown.
        public static int ResolveStartIndexOfGroup(this SfDataGrid dataGrid, Group group)
        {
            return dataGrid.IndexOfRow(r => r is Group g && (g == group || g.Path == group?.Path));
        }
    }

    public static class SfDataGridHelpers
    {
        public static bool IsCaptionSummaryRow(this SfDataGrid dataGrid, int rowIndex)
        {
            return rowIndex >= 0 && rowIndex < dataGrid.DisplayRows.Count && dataGrid.DisplayRows[rowIndex] is Group;
        }

        // The stand-in has no group summary rows.
        public static bool IsGroupSummaryRow(this SfDataGrid dataGrid, int rowIndex)
        {
            return false;
        }
    }
}
