// Stand-in for Syncfusion SfCircularProgressBar / SfLinearProgressBar (Syncfusion.SfProgressBar.XForms): views that
// hold their progress and styling properties; nothing is drawn.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.XForms.ProgressBar
{
    /// <summary>
    /// Every property here is a plain get/set property, unlike Syncfusion's, which are bindable
    /// properties, so bindings and change notifications on them do not work in this stub.
    /// </summary>
    public abstract class ProgressBarBase : View
    {
        public double Progress { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        public double AnimationDuration { get; set; }
        public bool IsIndeterminate { get; set; }
        public double IndeterminateAnimationDuration { get; set; }
        public double IndeterminateIndicatorWidth { get; set; }
        public Color ProgressColor { get; set; } = Color.Default;
        public Color TrackColor { get; set; } = Color.Default;
        public RangeColorCollection RangeColors { get; set; } = new RangeColorCollection();
    }

    public class SfCircularProgressBar : ProgressBarBase
    {
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = 360;
        public double IndicatorInnerRadius { get; set; }
        public double IndicatorOuterRadius { get; set; }
        public double TrackInnerRadius { get; set; }
        public double TrackOuterRadius { get; set; }
    }

    public class SfLinearProgressBar : ProgressBarBase
    {
        public double CornerRadius { get; set; }
    }

    public class RangeColorCollection : ObservableCollection<RangeColor>
    {
    }

    public class RangeColor
    {
        public Color Color { get; set; } = Color.Default;
        public bool IsGradient { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
    }
}
