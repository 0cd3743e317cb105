// Stand-in for Syncfusion SfCheckBox (Syncfusion.Buttons.XForms): holds IsChecked (bool?, default false) and raises
// StateChanged on every change, programmatic or tapped; the headless driver taps it with SendTapped().
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class SfCheckBox : View
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool?), typeof(SfCheckBox),
            false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfCheckBox)b).StateChanged?.Invoke(b, new StateChangedEventArgs { IsChecked = (bool?)n }));
        public static readonly BindableProperty IsThreeStateProperty = BindableProperty.Create(nameof(IsThreeState), typeof(bool), typeof(SfCheckBox), false);
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfCheckBox), null);
        public static readonly BindableProperty CheckedColorProperty = BindableProperty.Create(nameof(CheckedColor), typeof(Color), typeof(SfCheckBox), Color.Default);
        public static readonly BindableProperty UncheckedColorProperty = BindableProperty.Create(nameof(UncheckedColor), typeof(Color), typeof(SfCheckBox), Color.Default);

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public bool IsThreeState
        {
            get { return (bool)GetValue(IsThreeStateProperty); }
            set { SetValue(IsThreeStateProperty, value); }
        }

        /// <summary>
        /// Text and the two colours are only stored here, and nothing draws the box or its label,
        /// unlike Syncfusion's SfCheckBox, which renders them.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Color CheckedColor
        {
            get { return (Color)GetValue(CheckedColorProperty); }
            set { SetValue(CheckedColorProperty, value); }
        }

        public Color UncheckedColor
        {
            get { return (Color)GetValue(UncheckedColorProperty); }
            set { SetValue(UncheckedColorProperty, value); }
        }

        /// <summary>
        /// Driver hook (a finger tap): unchecked to checked; checked to indeterminate when three-state, else unchecked;
        /// indeterminate to unchecked. Ignored while disabled.
        /// </summary>
        public void SendTapped()
        {
            if (IsEnabled)
            {
                IsChecked = IsChecked == false ? true : IsChecked == true && IsThreeState ? (bool?)null : false;
            }
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public bool? IsChecked { get; set; }
    }
}
