using Syncfusion.XForms.DataForm;
using Xamarin.Forms;
using TimesheetExpress.Helpers;

namespace TimesheetExpress.Extensions
{
    /// <seealso cref="Syncfusion.XForms.DataForm.DataFormLayoutManager" />
    public class DataFormLayoutManagerExt
        : DataFormLayoutManager
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataFormLayoutManagerExt "/> class.
        /// </summary>
        /// <param name="dataForm">The data form.</param>
        public DataFormLayoutManagerExt(SfDataForm dataForm) : base(dataForm)
        {
        }

        /// <summary>
        /// Generates the view for group header.
        /// </summary>
        /// <param name="dataFormGroupItem">The data form group item.</param>
        protected override View GenerateViewForGroupHeader(DataFormGroupItem dataFormGroupItem)
        {
            // You can customize the GroupHeader here
            View view = base.GenerateViewForGroupHeader(dataFormGroupItem);
            (view as Label).TextColor = Colors.FieldLabelTextColor;
            return view;
        }

        /// <summary>
        /// Generates the view for label.
        /// </summary>
        /// <param name="dataFormItem">The data form item.</param>
        protected override View GenerateViewForLabel(DataFormItem dataFormItem)
        {
            // You can customize your label here
            View view = base.GenerateViewForLabel(dataFormItem);
            (view as Label).TextColor = Colors.FieldLabelTextColor;
            return view;
        }

        /// <summary>
        /// Called when [editor created].
        /// </summary>
        /// <param name="dataFormItem">The data form item.</param>
        /// <param name="editor">The editor.</param>
        protected override void OnEditorCreated(DataFormItem dataFormItem, View editor)
        {
            // You can customize your editor here
            if (editor is Syncfusion.XForms.Buttons.SfCheckBox checkBoxEditor)
            {
                checkBoxEditor.IsThreeState = false;
                checkBoxEditor.CheckedColor = Colors.PrimaryDark;
                checkBoxEditor.UncheckedColor = Colors.FieldLabelTextColor;
            }
            else if (editor is Syncfusion.XForms.Buttons.SfSegmentedControl segmentedControl)
            {
                // Enum Datatype selected
                segmentedControl.BackgroundColor = Colors.ListBackgroundColor;
                segmentedControl.BorderColor = Colors.FieldLabelTextColor;
                segmentedControl.Color = Color.Transparent;
                segmentedControl.FontColor = Colors.FieldLabelTextColor;
                segmentedControl.SegmentBackgroundColor = Color.Transparent;
                segmentedControl.SelectionIndicatorSettings = new Syncfusion.XForms.Buttons.SelectionIndicatorSettings { Color = Color.Accent };
                segmentedControl.SelectionTextColor = Color.White;
            }

            base.OnEditorCreated(dataFormItem, editor);
        }

    }
}
