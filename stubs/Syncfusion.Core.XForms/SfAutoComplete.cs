// Stand-in for Syncfusion SfAutoComplete (Syncfusion.SfAutoComplete.XForms) in token multi-select use: holds
// DataSource and the selected items; the headless driver's SendPick(item) adds a token and raises SelectionChanged
// (Value = List<object> of the selected items) and ValueChanged. No suggestion drop-down.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfAutoComplete.XForms
{
    public enum MultiSelectMode
    {
        None,
        Delimiter,
        Token
    }

    public class TokenSettings
    {
        public string FontFamily { get; set; }

        public double FontSize { get; set; }

        public bool IsCloseButtonVisible { get; set; } = true;

        public Color TextColor { get; set; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public object Value { get; set; }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public string Value { get; set; }
    }

    public class SfAutoComplete : View
    {
        public static readonly BindableProperty DataSourceProperty = BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(SfAutoComplete), null);

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfAutoComplete),
            null, BindingMode.TwoWay);

        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfAutoComplete),
            "", BindingMode.TwoWay);

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        public IEnumerable DataSource
        {
            get { return (IEnumerable)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        // In token mode a list of the selected items.
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string DisplayMemberPath { get; set; }

        public string SelectedValuePath { get; set; }

        public MultiSelectMode MultiSelectMode { get; set; }

        public string Watermark { get; set; }

        public bool ShowClearButton { get; set; } = true;

        public FontAttributes FontAttributes { get; set; }

        public string FontFamily { get; set; }

        public Color TextColor { get; set; } = Color.Black;

        public TokenSettings TokenSettings { get; set; } = new TokenSettings();

        // Driver hook: the user picks item from the suggestions, which adds it as a token.
        public void SendPick(object item)
        {
            // SendPick ignores MultiSelectMode and always builds a list, even in None mode, where
            // Syncfusion's SfAutoComplete keeps a single selected object as SelectedItem.
            var selected = SelectedItem is IEnumerable items && !(SelectedItem is string) ? items.Cast<object>().ToList() : new List<object>();
            if (!selected.Contains(item))
            {
                selected.Add(item);
            }
            SelectedItem = selected;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs { Value = selected });
            ValueChanged?.Invoke(this, new ValueChangedEventArgs { Value = Text });
        }
    }
}
