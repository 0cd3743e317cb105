// Stand-in for Syncfusion SfChart (Syncfusion.SfChart.XForms): property holders only (no drawing). SfChart keeps its
// title, legend, axes, colour model and Series; a series keeps ItemsSource and the X/Y binding paths, and DataPoints
// reads the plotted (x, y) values from them.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum ChartLegendOverflowMode
    {
        Wrap,
        Scroll
    }

    public enum LegendPlacement
    {
        Top,
        Bottom,
        Left,
        Right
    }

    public enum ChartColorPalette
    {
        Metro,
        Natural,
        Custom
    }

    public enum DateTimeIntervalType
    {
        Auto,
        Hours,
        Days,
        Months,
        Years
    }

    public enum DataMarkerLabelPosition
    {
        Auto,
        Inner,
        Outer,
        Center
    }

    public enum LabelContent
    {
        YValue,
        Percentage
    }

    public class ChartTitle
    {
        public string Text { get; set; }

        public Color TextColor { get; set; }

        public Thickness Margin { get; set; }
    }

    public class ChartLegend
    {
        public ChartTitle Title { get; set; } = new ChartTitle();

        public ChartLegendOverflowMode OverflowMode { get; set; }

        public LegendPlacement DockPosition { get; set; }

        public bool ToggleSeriesVisibility { get; set; }
    }

    public class ChartColorCollection : List<Color>
    {
    }

    public class ChartColorModel
    {
        public ChartColorPalette Palette { get; set; }

        public ChartColorCollection CustomBrushes { get; set; } = new ChartColorCollection();
    }

    public abstract class ChartAxis
    {
        public ChartTitle Title { get; set; } = new ChartTitle();

        public double LabelRotationAngle { get; set; }
    }

    public class NumericalAxis : ChartAxis
    {
    }

    public class DateTimeAxis : ChartAxis
    {
        public DateTimeIntervalType IntervalType { get; set; }

        public double Interval { get; set; }
    }

    public class DataMarkerLabelStyle
    {
        public DataMarkerLabelPosition LabelPosition { get; set; }

        public Color TextColor { get; set; }
    }

    public class ChartDataMarker
    {
        public bool ShowLabel { get; set; }

        public DataMarkerLabelStyle LabelStyle { get; set; } = new DataMarkerLabelStyle();

        public LabelContent LabelContent { get; set; }
    }

    public abstract class ChartSeries
    {
        public IEnumerable ItemsSource { get; set; }

        public string XBindingPath { get; set; }

        public string YBindingPath { get; set; }

        public string Label { get; set; }

        public ChartColorModel ColorModel { get; set; }

        public bool EnableAnimation { get; set; }

        public bool EnableTooltip { get; set; }

        public bool IsVisibleOnLegend { get; set; }

        public ChartDataMarker DataMarker { get; set; }

        // The plotted points: each item's XBindingPath and YBindingPath values.
        public List<KeyValuePair<object, object>> DataPoints => (ItemsSource ?? new object[0]).Cast<object>()
            .Select(x => new KeyValuePair<object, object>(Value(x, XBindingPath), Value(x, YBindingPath))).ToList();

        static object Value(object item, string name)
        {
            return name == null ? null : item?.GetType().GetProperty(name)?.GetValue(item);
        }
    }

    public class PieSeries : ChartSeries
    {
        /// <summary>
        /// ExplodeOnTouch and ExplodeIndex are only stored: no slice is ever pulled out here, while
        /// Syncfusion's PieSeries explodes the touched slice or the one at ExplodeIndex.
        /// </summary>
        public bool ExplodeOnTouch { get; set; }

        public int ExplodeIndex { get; set; } = -1;
    }

    public class StackingColumnSeries : ChartSeries
    {
    }

    public class SfChart : View
    {
        public ChartTitle Title { get; set; } = new ChartTitle();

        public ChartLegend Legend { get; set; }

        public ChartColorModel ColorModel { get; set; }

        public ChartAxis PrimaryAxis { get; set; }

        public ChartAxis SecondaryAxis { get; set; }

        public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();
    }
}
