// Stand-in for Syncfusion SfDataForm's item model (Syncfusion.SfDataForm.XForms): the generated items (one per shown
// property), the DisplayOptions attribute the models carry, the SourceProvider of pick lists and the layout manager
// that makes labels and group headers and is told about each editor.
using System;
using System.Collections;
using System.Reflection;
using Xamarin.Forms;

namespace Syncfusion.XForms.DataForm
{
    /// <summary>
    /// Item model for a generated form: each DataFormItem carries the settings for one shown
    /// property plus the label and editor views attached to it, and setting IsReadOnly or IsVisible
    /// is copied onto whichever of those views already exist. The layout manager's virtual methods
    /// build plain Labels for labels and group headers, and its internal wrappers let the form call
    /// them and report each created editor.
    /// </summary>
    public class DataFormItem
    {
        bool isReadOnly;
        bool isVisible = true;

        public string Name { get; set; }
        public string LabelText { get; set; }
        public string PlaceHolderText { get; set; }
        public int Order { get; set; }
        public int ColumnSpan { get; set; } = 1;
        public int RowSpan { get; set; } = 1;
        public bool ShowLabel { get; set; } = true;
        public string GroupName { get; set; }
        /// <summary>Editor name: Text, Numeric, Password, MultilineText, Bool, Picker, DropDown, Date, Time, Segment, or a registered one.</summary>
        public string Editor { get; set; }
        public PropertyInfo PropertyInfo { get; set; }

        /// <summary>A read-only item's editor is disabled.</summary>
        public bool IsReadOnly
        {
            get { return isReadOnly; }
            set
            {
                isReadOnly = value;
                if (EditorView != null)
                {
                    EditorView.IsEnabled = !value;
                }
            }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                isVisible = value;
                if (EditorView != null)
                {
                    EditorView.IsVisible = value;
                }
                if (LabelView != null)
                {
                    LabelView.IsVisible = value;
                }
            }
        }

        internal View EditorView;
        internal View LabelView;
        internal Action Commit;
        internal Action Refresh;
        internal Action Unwire;
    }

    public class DataFormTextItem : DataFormItem
    {
    }

    public class DataFormMultiLineTextItem : DataFormItem
    {
    }

    public class DataFormCheckBoxItem : DataFormItem
    {
    }

    public class DataFormDateItem : DataFormItem
    {
    }

    public class DataFormTimeItem : DataFormItem
    {
        public string Format { get; set; }
    }

    public class DataFormPickerItem : DataFormItem
    {
        public IList ItemsSource { get; set; }
        public string DisplayMemberPath { get; set; }
        public string ValueMemberPath { get; set; }
    }

    /// <summary>UWP's pick list; SelectedValuePath is the picker's ValueMemberPath.</summary>
    public class DataFormDropDownItem : DataFormPickerItem
    {
        public string SelectedValuePath
        {
            get { return ValueMemberPath; }
            set { ValueMemberPath = value; }
        }
    }

    public class DataFormSegmentItem : DataFormItem
    {
        public IList ItemsSource { get; set; }
    }

    public class DataFormGroupItem
    {
        public string GroupName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DisplayOptionsAttribute : Attribute
    {
        public int ColumnSpan { get; set; } = 1;
        public int RowSpan { get; set; } = 1;
    }

    public abstract class SourceProvider
    {
        public abstract IList GetSource(string sourceName);
    }

    public class DataFormLayoutManager
    {
        public DataFormLayoutManager(SfDataForm dataForm)
        {
            DataForm = dataForm;
        }

        protected SfDataForm DataForm { get; }

        /// <summary>Returns a Label (subclasses cast it).</summary>
        protected virtual View GenerateViewForLabel(DataFormItem dataFormItem)
        {
            return new Label { Text = dataFormItem.LabelText };
        }

        /// <summary>Returns a Label (subclasses cast it).</summary>
        protected virtual View GenerateViewForGroupHeader(DataFormGroupItem dataFormGroupItem)
        {
            return new Label { Text = dataFormGroupItem.GroupName };
        }

        protected virtual void OnEditorCreated(DataFormItem dataFormItem, View editor)
        {
        }

        internal View LabelFor(DataFormItem item) => GenerateViewForLabel(item);

        internal View GroupHeaderFor(DataFormGroupItem item) => GenerateViewForGroupHeader(item);

        internal void EditorCreated(DataFormItem item, View editor) => OnEditorCreated(item, editor);
    }
}
