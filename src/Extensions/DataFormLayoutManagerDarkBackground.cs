using Syncfusion.XForms.DataForm;
using Xamarin.Forms;
using TimesheetExpress.Helpers;

namespace TimesheetExpress.Extensions
{
    /// <seealso cref="Syncfusion.XForms.DataForm.DataFormLayoutManager" />
    public class DataFormLayoutManagerDarkBackground
        : DataFormLayoutManager
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataFormLayoutManagerDarkBackground "/> class.
        /// </summary>
        /// <param name="dataForm">The data form.</param>
        public DataFormLayoutManagerDarkBackground(SfDataForm dataForm) : base(dataForm)
        {
        }

        /// <summary>
        /// Generates the view for label.
        /// </summary>
        /// <param name="dataFormItem">The data form item.</param>
        protected override View GenerateViewForLabel(DataFormItem dataFormItem)
        {
            // You can customize your label here
            View view = base.GenerateViewForLabel(dataFormItem);
            (view as Label).TextColor = Color.Yellow;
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
