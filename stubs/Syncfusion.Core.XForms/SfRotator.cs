// Stand-in for Syncfusion SfRotator (Syncfusion.SfRotator.XForms): holds its items (SfRotatorItem.ItemContent, or
// ItemTemplate realised per data item) as logical children, taken from ItemsSource or, when that is null, from Items
// (the XAML content: XamlC cannot compile a DataTemplate nested in an x:Array); only the item at SelectedIndex is visible, and setting
// SelectedIndex (code or the headless driver) raises SelectedIndexChanged. No auto-play, no drawing.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfRotator.XForms
{
    [ContentProperty("ItemContent")]
    public class SfRotatorItem
    {
        public View ItemContent { get; set; }

        public string Image { get; set; }
    }

    public class SelectedIndexChangedEventArgs : EventArgs
    {
        public int Index { get; set; }
    }

    [ContentProperty("Items")]
    public class SfRotator : Layout<View>
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfRotator),
            null, propertyChanged: (b, o, n) => ((SfRotator)b).Realise());

        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfRotator),
            0, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfRotator)b).OnSelectedIndexChanged((int)n));

        public SfRotator()
        {
            Items.CollectionChanged += (s, e) => Realise();
        }

        public event EventHandler<SelectedIndexChangedEventArgs> SelectedIndexChanged;

        public ObservableCollection<SfRotatorItem> Items { get; } = new ObservableCollection<SfRotatorItem>();

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        public DataTemplate ItemTemplate { get; set; }

        /// <summary>
        /// NavigationDelay, EnableAutoPlay and EnableLooping are only stored: SelectedIndex never
        /// moves by itself here, while Syncfusion's SfRotator advances every NavigationDelay
        /// milliseconds when auto-play is on.
        /// </summary>
        public int NavigationDelay { get; set; } = 2000;

        public bool EnableAutoPlay { get; set; }

        public bool EnableSwiping { get; set; } = true;

        public bool EnableLooping { get; set; }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
        }

        void Realise()
        {
            Children.Clear();
            foreach (var item in ItemsSource ?? Items)
            {
                var view = (item as SfRotatorItem)?.ItemContent;
                if (view == null && ItemTemplate?.CreateContent() is View made)
                {
                    made.BindingContext = item;
                    view = made;
                }
                if (view != null)
                {
                    Children.Add(view);
                }
            }
            ShowSelected();
        }

        void OnSelectedIndexChanged(int index)
        {
            ShowSelected();
            SelectedIndexChanged?.Invoke(this, new SelectedIndexChangedEventArgs { Index = index });
        }

        void ShowSelected()
        {
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].IsVisible = i == SelectedIndex;
            }
        }
    }
}
