/*
 * Extension methods that give a Syncfusion data grid its default behaviour, switch it between
 * browsing and a multi-select edit mode, and attach or detach its gesture handlers, like
 * CustomListView does for list views. Edit mode means only that SelectionMode is Multiple. The
 * subscribe and unsubscribe methods touch only the events whose handler is given.
 */
using System;
using System.Collections;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Models;

namespace TimesheetExpress.Extensions
{
    /// <summary>
    /// Selection is held in two places: the grid's SelectedItems and each TimesheetExpressData
    /// item's own flag set through SetSelected. The methods here change both together.
    /// </summary>
    public static class CustomDataGrid
    {
        public static void DeselectAllItems(this SfDataGrid dataGrid)
        {
            // Flags are cleared while iterating and the collection is emptied only afterwards,
            // because removing items inside the foreach would change the collection being
            // enumerated. Items that are not TimesheetExpressData are just dropped from the
            // selection.
            foreach (var item in dataGrid.SelectedItems)
            {
                (item as TimesheetExpressData)?.SetSelected(false);
            }
            dataGrid.SelectedItems.Clear();
        }

        /// <summary>
        /// includeEdit lets a tap select the row; includeSummary adds the group caption summary of
        /// worked time that the activity list shows per day.
        /// </summary>
        public static bool Initialize(this SfDataGrid dataGrid, bool includeEdit = true, bool includeSummary = false)
        {
            dataGrid.AllowSwiping = true;
            // Single selection here does not count as editing for IsEditing, which looks only for
            // Multiple.
            dataGrid.SelectionMode = includeEdit ? SelectionMode.Single : SelectionMode.None;

            if (includeSummary)
            {
                // The caption of each group shows an aggregate of the TimesheetWorkedTicks column
                // for that group's rows.
                dataGrid.CaptionSummaryRow = new GridSummaryRow
                {
                    ShowSummaryInRow = true,
                    SummaryColumns = { new GridSummaryColumn { Name = "TimesheetWorkedTicks", MappingName = "TimesheetWorkedTicks", SummaryType = SummaryType.DoubleAggregate } }
                };
            }

            return true;
        }

        public static bool IsEditing(this SfDataGrid dataGrid)
        {
            return dataGrid.SelectionMode == SelectionMode.Multiple;
        }

        /// <summary>
        /// StartEditing first empties the selection and switches to Multiple, so the loop neither
        /// duplicates earlier entries nor is limited to one row. When ItemsSource is null or not
        /// enumerable, nothing is selected but the grid is still left in edit mode.
        /// </summary>
        public static void SelectAllItems(this SfDataGrid dataGrid)
        {
            dataGrid.StartEditing();

            if (dataGrid.ItemsSource is IEnumerable items)
            {
                foreach (var item in items)
                {
                    (item as TimesheetExpressData)?.SetSelected(true);
                    dataGrid.SelectedItems.Add(item);
                }
            }
        }

        /// <summary>
        /// ClearAll empties the selection but keeps the current mode; Toggle switches edit mode on
        /// or off. Any other value leaves the grid unchanged.
        /// </summary>
        public static void SetEditAction(this SfDataGrid dataGrid, DataGridEditAction editAction)
        {
            switch (editAction)
            {
                case DataGridEditAction.ClearAll:
                    dataGrid.DeselectAllItems();
                    break;
                case DataGridEditAction.SelectAll:
                    dataGrid.SelectAllItems();
                    break;
                case DataGridEditAction.Toggle:
                    if (dataGrid.IsEditing())
                    {
                        // Leaving edit mode sets SelectionMode to None, not Single, so taps stop
                        // selecting rows even if Initialize had enabled includeEdit.
                        dataGrid.StopEditing();
                    }
                    else
                    {
                        dataGrid.StartEditing();
                    }
                    break;
            }
        }

        public static void StartEditing(this SfDataGrid dataGrid)
        {
            // Cleared before the mode change so that no earlier selection carries into the
            // multi-select mode.
            dataGrid.DeselectAllItems();
            dataGrid.SelectionMode = SelectionMode.Multiple;
        }

        public static void StopEditing(this SfDataGrid dataGrid)
        {
            dataGrid.DeselectAllItems();
            dataGrid.SelectionMode = SelectionMode.None;
        }

        public static void SubscribeEvents(this SfDataGrid dataGrid,
            EventHandler<GridLongPressedEventArgs> OnItemLongPressedHandler = null,
            EventHandler<GridTappedEventArgs> OnItemTappedHandler = null,
            EventHandler<GridSelectionChangedEventArgs> OnItemSelectionChangedHandler = null,
            EventHandler<SwipeStartedEventArgs> OnItemSwipeStartedHandler = null,
            EventHandler<SwipeEndedEventArgs> OnItemSwipeEndedHandler = null)
        {
            // Detaching the given handlers first means repeated calls with the same handler leave
            // it attached only once.
            dataGrid.UnsubscribeEvents(OnItemLongPressedHandler, OnItemTappedHandler, OnItemSelectionChangedHandler, OnItemSwipeStartedHandler, OnItemSwipeEndedHandler);

            if (OnItemLongPressedHandler != null)
                dataGrid.GridLongPressed += OnItemLongPressedHandler;
            if (OnItemTappedHandler != null)
                dataGrid.GridTapped += OnItemTappedHandler;
            if (OnItemSelectionChangedHandler != null)
                dataGrid.SelectionChanged += OnItemSelectionChangedHandler;
            if (OnItemSwipeStartedHandler != null)
                dataGrid.SwipeStarted += OnItemSwipeStartedHandler;
            if (OnItemSwipeEndedHandler != null)
                dataGrid.SwipeEnded += OnItemSwipeEndedHandler;
        }

        public static void UnsubscribeEvents(this SfDataGrid dataGrid,
            EventHandler<GridLongPressedEventArgs> OnItemLongPressedHandler = null,
            EventHandler<GridTappedEventArgs> OnItemTappedHandler = null,
            EventHandler<GridSelectionChangedEventArgs> OnItemSelectionChangedHandler = null,
            EventHandler<SwipeStartedEventArgs> OnItemSwipeStartedHandler = null,
            EventHandler<SwipeEndedEventArgs> OnItemSwipeEndedHandler = null)
        {
            if (OnItemLongPressedHandler != null)
                dataGrid.GridLongPressed -= OnItemLongPressedHandler;
            if (OnItemTappedHandler != null)
                dataGrid.GridTapped -= OnItemTappedHandler;
            if (OnItemSelectionChangedHandler != null)
                dataGrid.SelectionChanged -= OnItemSelectionChangedHandler;
            if (OnItemSwipeStartedHandler != null)
                dataGrid.SwipeStarted -= OnItemSwipeStartedHandler;
            if (OnItemSwipeEndedHandler != null)
                dataGrid.SwipeEnded -= OnItemSwipeEndedHandler;
        }
    }
}
