// Stand-ins for Syncfusion SfNumericUpDown (Syncfusion.SfNumericUpDown.XForms) and SfNumericTextBox
// (Syncfusion.SfNumericTextBox.XForms): views holding a Value; any change of Value raises ValueChanged.
using System;
using Xamarin.Forms;

namespace Syncfusion.SfNumericUpDown.XForms
{
    public class ValueEventArgs : EventArgs
    {
        public object Value { get; set; }
    }

    public class SfNumericUpDown : View
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(SfNumericUpDown),
            0d, BindingMode.TwoWay, coerceValue: (b, v) => Math.Min(Math.Max((double)v, ((SfNumericUpDown)b).Minimum), ((SfNumericUpDown)b).Maximum),
            propertyChanged: (b, o, n) => ((SfNumericUpDown)b).ValueChanged?.Invoke(b, new ValueEventArgs { Value = n }));

        public event EventHandler<ValueEventArgs> ValueChanged;

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum { get; set; }

        public double Maximum { get; set; } = double.MaxValue;

        public double StepValue { get; set; } = 1;
    }
}

namespace Syncfusion.SfNumericTextBox.XForms
{
    public class ValueEventArgs : EventArgs
    {
        public object Value { get; set; }
    }

    public class SfNumericTextBox : View
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(object), typeof(SfNumericTextBox),
            null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfNumericTextBox)b).ValueChanged?.Invoke(b, new ValueEventArgs { Value = n }));

        public event EventHandler<ValueEventArgs> ValueChanged;

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// FormatString and IsReadOnly are only stored: this stub neither formats the shown value
        /// nor blocks edits, as Syncfusion's SfNumericTextBox does.
        /// </summary>
        public string FormatString { get; set; }

        public bool IsReadOnly { get; set; }
    }
}
