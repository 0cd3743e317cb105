/*
 * Extension methods that give a Syncfusion list view its default look, switch it between browsing
 * and a multi-select edit mode, and attach or detach its gesture handlers. Edit mode means only
 * that SelectionMode is Multiple: StartEditing and StopEditing clear the selection and flip the
 * mode, SelectAllItems and SetEditAction build on them, and IsEditing reads the mode back. The
 * subscribe and unsubscribe methods take optional handlers and touch only the events whose handler
 * is given.
 */
using System.Collections.Generic;
using Syncfusion.ListView.XForms;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;

namespace TimesheetExpress.Extensions
{
    public static class CustomListView
    {
        public static void DeselectAllItems(this SfListView listView)
        {
            listView.SelectedItems.Clear();
        }

        /// <summary>
        /// Keeps selection off until editing starts, enables swiping with a 100-unit offset and
        /// disables group expand and collapse; it always returns true.
        /// </summary>
        public static bool Initialize(this SfListView listView)
        {
            listView.AllowGroupExpandCollapse = false;
            listView.AllowSwiping = true;
            listView.SelectionBackgroundColor = Colors.ListItemSelectedColor;
            listView.SwipeOffset = 100;
            listView.SelectionMode = SelectionMode.None;

            return true;
        }

        /// <summary>
        /// Multiple selection is the only state treated as editing, so setting SelectionMode to
        /// Multiple anywhere else also counts as editing.
        /// </summary>
        public static bool IsEditing(this SfListView listView)
        {
            return listView.SelectionMode == SelectionMode.Multiple;
        }

        public static void SelectAllItems(this SfListView listView)
        {
            // StartEditing clears the selection first, so the result is exactly the source's items
            // rather than an addition to earlier picks.
            listView.StartEditing();

            if (listView.ItemsSource != null)
            {
                // Only a source that casts to IEnumerable<TimesheetExpressData> is walked; any
                // other source leaves edit mode on with nothing selected.
                var items = listView.ItemsSource as IEnumerable<TimesheetExpressData>;

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        listView.SelectedItems.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// ClearAll only deselects and keeps the current mode; Toggle leaves edit mode if it is on
        /// and enters it otherwise, clearing the selection either way; other values do nothing.
        /// </summary>
        public static void SetEditAction(this SfListView listView, DataGridEditAction editAction)
        {
            switch (editAction)
            {
                case DataGridEditAction.ClearAll:
                    listView.DeselectAllItems();
                    break;
                case DataGridEditAction.SelectAll:
                    listView.SelectAllItems();
                    break;
                case DataGridEditAction.Toggle:
                    if (listView.IsEditing())
                    {
                        listView.StopEditing();
                    }
                    else
                    {
                        listView.StartEditing();
                    }
                    break;
            }
        }

        public static void StartEditing(this SfListView listView)
        {
            // Clearing before the mode change means edit mode never starts with items carried
            // over.
            listView.DeselectAllItems();
            listView.SelectionMode = SelectionMode.Multiple;
        }

        public static void StopEditing(this SfListView listView)
        {
            listView.DeselectAllItems();
            listView.SelectionMode = SelectionMode.None;
        }

        /// <summary>
        /// Each given handler is removed before it is added, so calling this repeatedly with the
        /// same delegate leaves it attached once; null handlers are skipped.
        /// </summary>
        public static void SubscribeEvents(this SfListView listView,
            ItemHoldingEventHandler OnItemHoldingHandler = null,
            ItemTappedEventHandler OnItemTappedHandler = null,
            ItemSelectionChangedEventHandler OnItemSelectionChangedHandler = null,
            SwipeStartedEventHandler OnItemSwipeStartedHandler = null,
            SwipeEndedEventHandler OnItemSwipeEndedHandler = null)
        {
            if (OnItemHoldingHandler != null)
            {
                listView.ItemHolding -= OnItemHoldingHandler;
                listView.ItemHolding += OnItemHoldingHandler;
            }

            if (OnItemTappedHandler != null)
            {
                listView.ItemTapped -= OnItemTappedHandler;
                listView.ItemTapped += OnItemTappedHandler;
            }

            if (OnItemSelectionChangedHandler != null)
            {
                listView.SelectionChanged -= OnItemSelectionChangedHandler;
                listView.SelectionChanged += OnItemSelectionChangedHandler;
            }

            if (OnItemSwipeStartedHandler != null)
            {
                listView.SwipeStarted -= OnItemSwipeStartedHandler;
                listView.SwipeStarted += OnItemSwipeStartedHandler;
            }

            if (OnItemSwipeEndedHandler != null)
            {
                listView.SwipeEnded -= OnItemSwipeEndedHandler;
                listView.SwipeEnded += OnItemSwipeEndedHandler;
            }
        }

        /// <summary>
        /// Only non-null handlers are detached, and removing a delegate that was never attached has
        /// no effect.
        /// </summary>
        public static void UnsubscribeEvents(this SfListView listView,
            ItemHoldingEventHandler OnItemHoldingHandler = null,
            ItemTappedEventHandler OnItemTappedHandler = null,
            ItemSelectionChangedEventHandler OnItemSelectionChangedHandler = null,
            SwipeStartedEventHandler OnItemSwipeStartedHandler = null,
            SwipeEndedEventHandler OnItemSwipeEndedHandler = null)
        {
            if (OnItemHoldingHandler != null)
            {
                listView.ItemHolding -= OnItemHoldingHandler;
            }

            if (OnItemTappedHandler != null)
            {
                listView.ItemTapped -= OnItemTappedHandler;
            }

            if (OnItemSelectionChangedHandler != null)
            {
                listView.SelectionChanged -= OnItemSelectionChangedHandler;
            }

            if (OnItemSwipeStartedHandler != null)
            {
                listView.SwipeStarted -= OnItemSwipeStartedHandler;
            }

            if (OnItemSwipeEndedHandler != null)
            {
                listView.SwipeEnded -= OnItemSwipeEndedHandler;
            }
        }
    }
}
