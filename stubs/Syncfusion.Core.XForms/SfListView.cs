// Stand-in for Syncfusion SfListView (Syncfusion.SfListView.XForms): holds ItemsSource (rows = DataSource.DisplayItems),
// selection and templates, and raises the events a finger would through the headless driver hooks SendItemTapped,
// SendItemHolding and SendSwipe (which realises RightSwipeTemplate into SwipeView, a logical child). No drawing.
// Also holds the SelectionMode enum shared with SfDataGrid (namespace Syncfusion.SfDataGrid.XForms).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    public enum SelectionMode
    {
        None,
        Single,
        SingleDeselect,
        Multiple
    }
}

namespace Syncfusion.ListView.XForms
{
    using SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode;

    public delegate void ItemHoldingEventHandler(object sender, ItemHoldingEventArgs e);

    public delegate void ItemTappedEventHandler(object sender, ItemTappedEventArgs e);

    public delegate void ItemSelectionChangedEventHandler(object sender, ItemSelectionChangedEventArgs e);

    public delegate void SwipeStartedEventHandler(object sender, SwipeStartedEventArgs e);

    public delegate void SwipeEndedEventHandler(object sender, SwipeEndedEventArgs e);

    public enum ScrollToPosition
    {
        MakeVisible,
        Start,
        Center,
        End
    }

    public enum ItemType
    {
        Record,
        Header,
        Footer,
        GroupHeader
    }

    public class ItemHoldingEventArgs : EventArgs
    {
        public object ItemData { get; set; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public object ItemData { get; set; }
    }

    public class ItemSelectionChangedEventArgs : EventArgs
    {
        public IList<object> AddedItems { get; set; }

        public IList<object> RemovedItems { get; set; }
    }

    public class SwipeStartedEventArgs : EventArgs
    {
        public object ItemData { get; set; }

        public int ItemIndex { get; set; }

        public bool Cancel { get; set; }
    }

    public class SwipeEndedEventArgs : EventArgs
    {
        public object ItemData { get; set; }

        public int ItemIndex { get; set; }
    }

    public class ListViewItem : Grid
    {
        protected virtual void OnItemAppearing()
        {
        }
    }

    public class ItemGenerator
    {
        public ItemGenerator(SfListView listView)
        {
            ListView = listView;
        }

        public SfListView ListView { get; }

        protected virtual ListViewItem OnCreateListViewItem(int itemIndex, ItemType type, object data = null)
        {
            return new ListViewItem();
        }
    }

    public class SfListView : Layout<View>
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfListView),
            null, propertyChanged: (b, o, n) => ((SfListView)b).DataSource.Source = n);

        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(SfListView),
            SelectionMode.Single);

        public static readonly BindableProperty TapCommandProperty = BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(SfListView), null);

        public SfListView()
        {
            ItemGenerator = new ItemGenerator(this);
        }

        public event ItemHoldingEventHandler ItemHolding;

        public event ItemTappedEventHandler ItemTapped;

        public event ItemSelectionChangedEventHandler SelectionChanged;

        public event SwipeStartedEventHandler SwipeStarted;

        public event SwipeEndedEventHandler SwipeEnded;

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public SelectionMode SelectionMode
        {
            get { return (SelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        public ICommand TapCommand
        {
            get { return (ICommand)GetValue(TapCommandProperty); }
            set { SetValue(TapCommandProperty, value); }
        }

        public Syncfusion.DataSource.DataSource DataSource { get; } = new Syncfusion.DataSource.DataSource();

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public object CurrentItem { get; set; }

        public ItemGenerator ItemGenerator { get; set; }

        public DataTemplate ItemTemplate { get; set; }

        public DataTemplate HeaderTemplate { get; set; }

        public DataTemplate FooterTemplate { get; set; }

        public DataTemplate LeftSwipeTemplate { get; set; }

        public DataTemplate RightSwipeTemplate { get; set; }

        public bool AllowGroupExpandCollapse { get; set; }

        public bool AllowSwiping { get; set; }

        public double SwipeOffset { get; set; } = 200;

        public Color SelectionBackgroundColor { get; set; }

        public bool IsScrollBarVisible { get; set; } = true;

        public bool IsStickyFooter { get; set; }

        // The view realised from RightSwipeTemplate by the last swipe (a logical child); null when no row is swiped.
        public View SwipeView { get; private set; }

        /// <summary>
        /// canAnimate is ignored: the swipe view is dropped at once with no animation, while
        /// Syncfusion's ResetSwipe can animate the row back into place.
        /// </summary>
        public void ResetSwipe(bool canAnimate = true)
        {
            SwipeView = Templates.Detach(this, SwipeView);
        }

        /// <summary>
        /// ScrollTo is empty in this stub, so the list never moves; Syncfusion's SfListView brings
        /// the item into view at the given position.
        /// </summary>
        public void ScrollTo(object item, ScrollToPosition position, bool disableAnimation = false)
        {
        }

        /// <summary>
        /// RefreshListViewItem does nothing here, while Syncfusion's control refreshes the views of
        /// the rows in the given range.
        /// </summary>
        public void RefreshListViewItem(int startIndex = -1, int endIndex = -1, bool canReload = false)
        {
        }

        // Driver hook: a tap on the row of item.
        public void SendItemTapped(object item)
        {
            var args = new ItemTappedEventArgs { ItemData = item };
            ItemTapped?.Invoke(this, args);
            if (TapCommand != null && TapCommand.CanExecute(args))
            {
                TapCommand.Execute(args);
            }
            Templates.Select(SelectedItems, SelectionMode, item, out var added, out var removed);
            if (added.Count + removed.Count > 0)
            {
                SelectionChanged?.Invoke(this, new ItemSelectionChangedEventArgs { AddedItems = added, RemovedItems = removed });
            }
        }

        // Driver hook: a long press on the row of item.
        public void SendItemHolding(object item)
        {
            ItemHolding?.Invoke(this, new ItemHoldingEventArgs { ItemData = item });
        }

        // Driver hook: a right swipe on the row of item; false when swiping is off or a SwipeStarted handler cancels it.
        public bool SendSwipe(object item)
        {
            int index = DataSource.DisplayItems.IndexOf(item);
            var started = new SwipeStartedEventArgs { ItemData = item, ItemIndex = index };
            if (!AllowSwiping || Fire(started))
            {
                return false;
            }
            ResetSwipe(false);
            SwipeView = Templates.Attach(this, RightSwipeTemplate, item);
            SwipeEnded?.Invoke(this, new SwipeEndedEventArgs { ItemData = item, ItemIndex = index });
            return true;
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
        }

        bool Fire(SwipeStartedEventArgs e)
        {
            SwipeStarted?.Invoke(this, e);
            return e.Cancel;
        }
    }

    // Shared by SfListView and SfDataGrid: realising a template as a logical child, and tap selection.
    internal static class Templates
    {
        public static View Attach(Layout<View> owner, DataTemplate template, object item)
        {
            if (template is DataTemplateSelector selector)
            {
                template = selector.SelectTemplate(item, owner);
            }
            var content = template?.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View;
            if (view != null)
            {
                view.BindingContext = item;
                owner.Children.Add(view);
            }
            return view;
        }

        public static View Detach(Layout<View> owner, View view)
        {
            if (view != null)
            {
                owner.Children.Remove(view);
            }
            return null;
        }

        public static void Select(IList<object> selected, SelectionMode mode, object item, out List<object> added, out List<object> removed)
        {
            added = new List<object>();
            removed = new List<object>();
            bool isSelected = selected.Contains(item);
            if (mode == SelectionMode.Multiple || (mode == SelectionMode.SingleDeselect && isSelected))
            {
                (isSelected ? removed : added).Add(item);
            }
            else if ((mode == SelectionMode.Single || mode == SelectionMode.SingleDeselect) && !isSelected)
            {
                removed.AddRange(selected);
                added.Add(item);
            }
            foreach (var r in removed)
            {
                selected.Remove(r);
            }
            foreach (var a in added)
            {
                selected.Add(a);
            }
        }
    }
}
