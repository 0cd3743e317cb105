// Stand-in for Syncfusion SfSegmentedControl (Syncfusion.Buttons.XForms): holds its segments and colours; setting
// SelectedIndex (code, TwoWay binding or the headless driver) raises SelectionChanged.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class SfSegmentedControl : View
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfSegmentedControl),
            -1, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfSegmentedControl)b).SelectionChanged?.Invoke(b, new SelectionChangedEventArgs { Index = (int)n }));

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        /// <summary>
        /// ItemsSource and everything below it are only stored here, and nothing draws the segments
        /// or their colours, unlike Syncfusion's control, which renders them.
        /// </summary>
        public object ItemsSource { get; set; }
        public SegmentDisplayMode DisplayMode { get; set; }
        public int VisibleSegmentsCount { get; set; }
        public Color BorderColor { get; set; } = Color.Default;
        public Color Color { get; set; } = Color.Default;
        public Color FontColor { get; set; } = Color.Default;
        public Color SegmentBackgroundColor { get; set; } = Color.Default;
        public Color SelectionTextColor { get; set; } = Color.Default;
        public SelectionIndicatorSettings SelectionIndicatorSettings { get; set; } = new SelectionIndicatorSettings();
    }

    public class SelectionIndicatorSettings
    {
        public Color Color { get; set; } = Color.Default;
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public int Index { get; set; }
    }

    public enum SegmentDisplayMode
    {
        Text,
        Image,
        ImageWithText
    }
}
