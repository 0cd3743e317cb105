// Stand-in for Syncfusion SfTabView / SfTabItem (Syncfusion.SfTabView.XForms): a grid holding its tab items as logical
// children (so named elements inside are found); only the tab at SelectedIndex is visible, and setting SelectedIndex
// (code or the headless driver) raises SelectionChanged.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Syncfusion.XForms.TabView
{
    [ContentProperty("Items")]
    public class SfTabView : Grid
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfTabView),
            0, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfTabView)b).OnSelectedIndexChanged((int)n));

        public SfTabView()
        {
            Items.CollectionChanged += OnItemsChanged;
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public ObservableCollection<SfTabItem> Items { get; } = new ObservableCollection<SfTabItem>();

        /// <summary>
        /// EnableSwiping is only stored and no swipe gesture exists here, unlike Syncfusion's tab
        /// view, where it lets the user swipe between tabs.
        /// </summary>
        public bool EnableSwiping { get; set; }

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Children.Clear();
            foreach (var item in Items)
            {
                Children.Add(item);
            }
            ShowSelected();
        }

        void OnSelectedIndexChanged(int index)
        {
            ShowSelected();
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs { Index = index });
        }

        void ShowSelected()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                Items[i].IsVisible = i == SelectedIndex;
            }
        }
    }

    public class SfTabItem : ContentView
    {
        /// <summary>
        /// Title is only stored and no header strip is drawn in this stub, whereas Syncfusion's tab
        /// view shows each title in its tab header.
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(SfTabItem), null);

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public int Index { get; set; }
    }
}
