// Stand-in for Syncfusion SfDataForm (Syncfusion.SfDataForm.XForms): generates one item per public property of
// DataObject (typed by its attributes, the SourceProvider and the property type), raises AutoGeneratingDataFormItem,
// and lays out a label and one real Xamarin.Forms editor per kept item (StyleId = property name) as its children.
// An edit writes the converted value back to DataObject at once; Validate asks the object's GetErrors per item and,
// as the real form does, shows a failing item's message in a label under its editor (StyleId = name + "Error").
// Generation waits for the UI loop (pages hook the events after setting DataObject) or the first use of the items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.DataForm.Editors;
using Xamarin.Forms;

namespace Syncfusion.XForms.DataForm
{
    /// <summary>
    /// Item generation is lazy. Setting DataObject, SourceProvider or LayoutManager, or registering
    /// an editor, clears the generated flag. EnsureItems then unhooks the old editors, rebuilds
    /// every item and child view, and runs on the next use of Items, Validate, Commit or
    /// UpdateEditor, or when the queued main-thread call fires. Building an editor gives its item
    /// Commit, Refresh and Unwire delegates. Refresh raises the Refreshing flag, so showing a value
    /// in an editor is not written back through DataFormItemManager.SetValue.
    /// </summary>
    public class SfDataForm : StackLayout
    {
        static readonly object Skip = new object();

        readonly List<DataFormItem> items = new List<DataFormItem>();
        readonly Dictionary<string, DataFormEditorBase> editors = new Dictionary<string, DataFormEditorBase>();
        readonly Dictionary<string, string> propertyEditors = new Dictionary<string, string>();
        object dataObject;
        SourceProvider sourceProvider;
        DataFormLayoutManager layoutManager;
        bool generated;
        bool scheduled;
        internal bool Refreshing;

        public SfDataForm()
        {
            ItemManager = new DataFormItemManager(this);
        }

        public event EventHandler<AutoGeneratingDataFormItemEventArgs> AutoGeneratingDataFormItem;
        public event EventHandler<ValidationCompletedEventArgs> ValidationCompleted;

        public object DataObject
        {
            get { return dataObject; }
            set
            {
                if (value != dataObject)
                {
                    dataObject = value;
                    Invalidate();
                }
            }
        }

        public SourceProvider SourceProvider
        {
            get { return sourceProvider; }
            set
            {
                sourceProvider = value;
                Invalidate();
            }
        }

        public DataFormLayoutManager LayoutManager
        {
            get { return layoutManager ?? (layoutManager = new DataFormLayoutManager(this)); }
            set
            {
                layoutManager = value;
                Invalidate();
            }
        }

        /// <summary>
        /// ColumnCount is stored, but nothing here reads it. The editors are stacked in a single
        /// column, whereas the real form arranges its items across that many columns.
        /// </summary>
        public int ColumnCount { get; set; } = 1;

        public DataFormItemManager ItemManager { get; }

        /// <summary>The generated (not cancelled) items in display order.</summary>
        public IReadOnlyList<DataFormItem> Items
        {
            get
            {
                EnsureItems();
                return items;
            }
        }

        public void RegisterEditor(string editorName, DataFormEditorBase editor)
        {
            editors[editorName] = editor;
            Invalidate();
        }

        public void RegisterEditor(string editorName, string propertyName)
        {
            propertyEditors[propertyName] = editorName;
            Invalidate();
        }

        /// <summary>Asks the DataObject's GetErrors (and validation attributes) for every generated item, raises
        /// ValidationCompleted with the failing items, and returns true when none failed.</summary>
        public bool Validate()
        {
            EnsureItems();
            var errors = items.Where(HasErrors).ToList();
            foreach (var item in items)
            {
                ShowError(item, errors.Contains(item));
            }
            ValidationCompleted?.Invoke(this, new ValidationCompletedEventArgs { Errors = errors });
            return errors.Count == 0;
        }

        void ShowError(DataFormItem item, bool failed)
        {
            var label = Children.OfType<Label>().FirstOrDefault(l => l.StyleId == item.Name + "Error");
            if (label == null && failed && item.EditorView != null)
            {
                label = new Label { StyleId = item.Name + "Error", TextColor = Color.Red };
                Children.Insert(Children.IndexOf(item.EditorView) + 1, label);
            }
            if (label != null)
            {
                // The message comes only from GetErrors. An item that fails only a validation
                // attribute shows the fixed text "Invalid value" rather than that attribute's
                // ErrorMessage, which the real form shows; HasErrors passes no results list to
                // Validator, so those messages are lost.
                label.Text = failed ? ((dataObject as INotifyDataErrorInfo)?.GetErrors(item.Name)?.Cast<object>().FirstOrDefault() ?? "Invalid value").ToString() : null;
                label.IsVisible = failed;
            }
        }

        /// <summary>Shows the property's current value in its editor again.</summary>
        public void UpdateEditor(string propertyName)
        {
            EnsureItems();
            items.FirstOrDefault(i => i.Name == propertyName)?.Refresh();
        }

        /// <summary>Writes every editor's value to the DataObject (edits are already written as they happen).</summary>
        public void Commit()
        {
            EnsureItems();
            foreach (var item in items)
            {
                item.Commit();
            }
        }

        /// <summary>Nothing to scroll headless.</summary>
        public void ScrollTo(string propertyName)
        {
        }

        void Invalidate()
        {
            generated = false;
            if (!scheduled && dataObject != null)
            {
                scheduled = true;
                try
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        scheduled = false;
                        EnsureItems();
                    });
                }
                catch (InvalidOperationException)
                {
                    // No platform (Forms not started): the items are made on first use.
                    scheduled = false;
                }
            }
        }

        void EnsureItems()
        {
            if (generated)
            {
                return;
            }
            generated = true;
            foreach (var old in items)
            {
                old.Unwire?.Invoke();
            }
            items.Clear();
            Children.Clear();
            if (dataObject == null)
            {
                return;
            }

            var kept = new List<DataFormItem>();
            foreach (var property in dataObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod != null && p.GetMethod.IsPublic)
                .GroupBy(p => p.Name).Select(g => g.First()))
            {
                var display = property.GetCustomAttribute<DisplayAttribute>();
                if (display?.GetAutoGenerateField() == false)
                {
                    continue;
                }
                var args = new AutoGeneratingDataFormItemEventArgs { DataFormItem = CreateItem(property, display) };
                AutoGeneratingDataFormItem?.Invoke(this, args);
                if (!args.Cancel && args.DataFormItem != null)
                {
                    kept.Add(args.DataFormItem);
                }
            }
            items.AddRange(kept.OrderBy(i => i.Order));

            string group = null;
            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item.GroupName) && item.GroupName != group)
                {
                    Children.Add(LayoutManager.GroupHeaderFor(new DataFormGroupItem { GroupName = item.GroupName }));
                }
                group = item.GroupName;
                if (item.ShowLabel)
                {
                    item.LabelView = LayoutManager.LabelFor(item);
                    item.LabelView.IsVisible = item.IsVisible;
                    Children.Add(item.LabelView);
                }
                var editor = CreateEditor(item);
                editor.StyleId = item.Name;
                item.EditorView = editor;
                if (!item.IsVisible)
                {
                    editor.IsVisible = false;
                }
                Children.Add(editor);
                LayoutManager.EditorCreated(item, editor);
            }
        }

        DataFormItem CreateItem(PropertyInfo property, DisplayAttribute display)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var dataType = property.GetCustomAttribute<DataTypeAttribute>()?.DataType;
            var source = dataType == null ? sourceProvider?.GetSource(property.Name) : null;
            DataFormItem item;
            if (dataType == DataType.Time || (dataType == null && type == typeof(TimeSpan)))
            {
                item = new DataFormTimeItem { Editor = "Time" };
            }
            else if (dataType == DataType.Date || dataType == DataType.DateTime || (dataType == null && (type == typeof(DateTime) || type == typeof(DateTimeOffset))))
            {
                item = new DataFormDateItem { Editor = "Date" };
            }
            else if (dataType == DataType.MultilineText)
            {
                item = new DataFormMultiLineTextItem { Editor = "MultilineText" };
            }
            else if (dataType == DataType.Password)
            {
                item = new DataFormTextItem { Editor = "Password" };
            }
            else if (source?.Count > 0 || property.Name.EndsWith("Lookup", StringComparison.Ordinal))
            {
                item = IsUwp() ? new DataFormDropDownItem { ItemsSource = source, Editor = "DropDown" } : new DataFormPickerItem { ItemsSource = source, Editor = "Picker" };
            }
            else if (type == typeof(bool))
            {
                item = new DataFormCheckBoxItem { Editor = "Bool" };
            }
            else if (type.IsEnum)
            {
                item = new DataFormSegmentItem { ItemsSource = Enum.GetNames(type), Editor = "Segment" };
            }
            else
            {
                item = new DataFormTextItem { Editor = type.IsPrimitive || type == typeof(decimal) ? "Numeric" : "Text" };
            }

            var options = property.GetCustomAttribute<DisplayOptionsAttribute>();
            item.Name = property.Name;
            item.PropertyInfo = property;
            item.LabelText = display?.GetName() ?? property.Name;
            item.PlaceHolderText = display?.GetPrompt();
            item.Order = display?.GetOrder() ?? 0;
            item.GroupName = display?.GetGroupName();
            // ColumnSpan and RowSpan from DisplayOptionsAttribute are copied onto the item, but
            // the stacked layout never uses them, unlike the real form's column layout.
            item.ColumnSpan = options?.ColumnSpan ?? 1;
            item.RowSpan = options?.RowSpan ?? 1;
            item.IsReadOnly = property.SetMethod == null || !property.SetMethod.IsPublic
                || property.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly == true
                || property.GetCustomAttribute<EditableAttribute>()?.AllowEdit == false;
            if (propertyEditors.TryGetValue(property.Name, out var editorName))
            {
                item.Editor = editorName;
            }
            return item;
        }

        static bool IsUwp()
        {
            try
            {
                return Device.RuntimePlatform == Device.UWP;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        View CreateEditor(DataFormItem item)
        {
            if (item.Editor != null && editors.TryGetValue(item.Editor, out var custom))
            {
                var customView = custom.CreateView(item);
                item.Commit = () => custom.CommitView(customView);
                item.Refresh = () => Refresh(() => custom.UpdateView(item, customView));
                item.Unwire = () => custom.UnwireView(customView);
                return customView;
            }

            View view;
            Func<object> read = null;
            Action<object> show;
            Action commit = () =>
            {
                var value = read();
                if (value != Skip)
                {
                    ItemManager.SetValue(item, value);
                }
            };
            switch (item.Editor)
            {
                case "MultilineText":
                    var editor = new Editor { Placeholder = item.PlaceHolderText };
                    editor.TextChanged += (s, e) => commit();
                    view = editor;
                    read = () => editor.Text;
                    show = v => editor.Text = Convert.ToString(v, CultureInfo.CurrentCulture);
                    break;
                case "Bool":
                    var checkBox = new SfCheckBox();
                    checkBox.StateChanged += (s, e) => commit();
                    view = checkBox;
                    read = () => checkBox.IsChecked;
                    show = v => checkBox.IsChecked = v as bool?;
                    break;
                case "Picker":
                case "DropDown":
                    var pickerItem = item as DataFormPickerItem;
                    var picker = new Picker { Title = item.PlaceHolderText, ItemsSource = pickerItem?.ItemsSource ?? new List<object>() };
                    if (!string.IsNullOrEmpty(pickerItem?.DisplayMemberPath))
                    {
                        picker.ItemDisplayBinding = new Binding(pickerItem.DisplayMemberPath);
                    }
                    Func<object, object> valueOf = o => string.IsNullOrEmpty(pickerItem?.ValueMemberPath) || o == null ? o
                        : o.GetType().GetProperty(pickerItem.ValueMemberPath)?.GetValue(o);
                    picker.SelectedIndexChanged += (s, e) => commit();
                    view = picker;
                    read = () => picker.SelectedIndex < 0 ? Skip : valueOf(picker.SelectedItem);
                    show = v =>
                    {
                        var list = picker.ItemsSource.Cast<object>().ToList();
                        picker.SelectedIndex = list.FindIndex(o => Same(valueOf(o), v, item.PropertyInfo.PropertyType));
                    };
                    break;
                case "Date":
                    var datePicker = new DatePicker();
                    datePicker.DateSelected += (s, e) => commit();
                    view = datePicker;
                    read = () => WithDate(ItemManager.GetValue(item), datePicker.Date);
                    show = v =>
                    {
                        var d = v is DateTimeOffset o ? o.DateTime : v as DateTime?;
                        if (d != null)
                        {
                            datePicker.Date = d.Value.Date;
                        }
                    };
                    break;
                case "Time":
                    var timePicker = new TimePicker();
                    var format = (item as DataFormTimeItem)?.Format;
                    if (format != null)
                    {
                        timePicker.Format = format;
                    }
                    timePicker.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == TimePicker.TimeProperty.PropertyName)
                        {
                            commit();
                        }
                    };
                    view = timePicker;
                    read = () => WithTime(ItemManager.GetValue(item), timePicker.Time);
                    show = v =>
                    {
                        var t = v is TimeSpan ts ? ts : v is DateTime d ? d.TimeOfDay : v is DateTimeOffset o ? o.TimeOfDay : (TimeSpan?)null;
                        if (t != null)
                        {
                            timePicker.Time = t.Value;
                        }
                    };
                    break;
                case "Segment":
                    var segments = new SfSegmentedControl { ItemsSource = (item as DataFormSegmentItem)?.ItemsSource };
                    var enumType = Nullable.GetUnderlyingType(item.PropertyInfo.PropertyType) ?? item.PropertyInfo.PropertyType;
                    var values = enumType.IsEnum ? Enum.GetValues(enumType).Cast<object>().ToList() : new List<object>();
                    segments.SelectionChanged += (s, e) => commit();
                    view = segments;
                    read = () => segments.SelectedIndex >= 0 && segments.SelectedIndex < values.Count ? values[segments.SelectedIndex] : Skip;
                    show = v => segments.SelectedIndex = values.IndexOf(v);
                    break;
                default:
                    var entry = new Entry { Placeholder = item.PlaceHolderText, IsPassword = item.Editor == "Password" };
                    // A Numeric item gets a plain Entry with the numeric keyboard, where the real
                    // form uses a dedicated numeric editor. Typed text that does not convert to
                    // the property type is simply not written back.
                    if (item.Editor == "Numeric")
                    {
                        entry.Keyboard = Keyboard.Numeric;
                    }
                    entry.TextChanged += (s, e) => commit();
                    view = entry;
                    read = () => entry.Text;
                    show = v => entry.Text = Convert.ToString(v, CultureInfo.CurrentCulture);
                    break;
            }
            view.IsEnabled = !item.IsReadOnly;
            item.Commit = commit;
            item.Refresh = () => Refresh(() => show(ItemManager.GetValue(item)));
            item.Refresh();
            return view;
        }

        void Refresh(Action action)
        {
            var was = Refreshing;
            Refreshing = true;
            try
            {
                action();
            }
            finally
            {
                Refreshing = was;
            }
        }

        bool HasErrors(DataFormItem item)
        {
            if (dataObject is INotifyDataErrorInfo info && info.GetErrors(item.Name)?.Cast<object>().Any() == true)
            {
                return true;
            }
            if (item.PropertyInfo != null && item.PropertyInfo.GetCustomAttributes<ValidationAttribute>().Any(a => !(a is DataTypeAttribute)))
            {
                var context = new ValidationContext(dataObject) { MemberName = item.Name };
                return !Validator.TryValidateProperty(ItemManager.GetValue(item), context, null);
            }
            return false;
        }

        static bool Same(object a, object b, Type type)
        {
            return Equals(a, b) || (TryConvert(a, type, out var converted) && Equals(converted, b));
        }

        static object WithDate(object current, DateTime date)
        {
            if (current is DateTime d)
            {
                return date.Date + d.TimeOfDay;
            }
            if (current is DateTimeOffset o)
            {
                return new DateTimeOffset(date.Date + o.TimeOfDay, o.Offset);
            }
            return date.Date;
        }

        static object WithTime(object current, TimeSpan time)
        {
            if (current is DateTime d)
            {
                return d.Date + time;
            }
            if (current is DateTimeOffset o)
            {
                return new DateTimeOffset(o.Date + time, o.Offset);
            }
            return time;
        }

        internal static bool TryConvert(object value, Type type, out object result)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            result = null;
            if (value == null || (value is string empty && empty.Length == 0 && target != typeof(string)))
            {
                return !type.IsValueType || target != type;
            }
            if (target.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }
            try
            {
                if (target.IsEnum)
                {
                    result = value is string name ? Enum.Parse(target, name) : Enum.ToObject(target, value);
                }
                else if (target == typeof(TimeSpan) && value is DateTime time)
                {
                    result = time.TimeOfDay;
                }
                else if (target == typeof(DateTimeOffset) && value is DateTime date)
                {
                    result = new DateTimeOffset(date);
                }
                else if (target == typeof(DateTime) && value is DateTimeOffset offset)
                {
                    result = offset.DateTime;
                }
                else
                {
                    result = Convert.ChangeType(value, target, CultureInfo.CurrentCulture);
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>Reads and writes an item's property on the form's DataObject (writes converted to the property type;
    /// a value that does not convert is not written).</summary>
    public class DataFormItemManager
    {
        readonly SfDataForm form;

        internal DataFormItemManager(SfDataForm form)
        {
            this.form = form;
        }

        public object GetValue(DataFormItem dataFormItem)
        {
            try
            {
                return form.DataObject == null ? null : dataFormItem.PropertyInfo.GetValue(form.DataObject);
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        /// <summary>Ignored while the form itself is showing values in its editors.</summary>
        public void SetValue(DataFormItem dataFormItem, object value)
        {
            var property = dataFormItem.PropertyInfo;
            if (!form.Refreshing && form.DataObject != null && property.CanWrite && SfDataForm.TryConvert(value, property.PropertyType, out var converted))
            {
                property.SetValue(form.DataObject, converted);
            }
        }
    }

    public class AutoGeneratingDataFormItemEventArgs : CancelEventArgs
    {
        public DataFormItem DataFormItem { get; set; }
    }

    public class ValidationCompletedEventArgs : EventArgs
    {
        public List<DataFormItem> Errors { get; set; }
    }
}
