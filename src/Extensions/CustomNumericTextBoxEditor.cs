/*
 * Data form editor that edits a field through a numeric text box in currency format and writes the
 * value back to the field each time it changes.
 */
using Syncfusion.SfNumericTextBox.XForms;
using Syncfusion.XForms.DataForm;
using Syncfusion.XForms.DataForm.Editors;

namespace TimesheetExpress.Extensions
{
    public class CustomNumericTextBox : SfNumericTextBox
    {
        /// <summary>
        /// Lets the view's own events find the form item it edits.
        /// </summary>
        public DataFormItem DataFormItem
        {
            get;
            set;
        }
    }

    public class CustomNumericTextEditor : DataFormEditor<CustomNumericTextBox>
    {
        public CustomNumericTextEditor(SfDataForm dataForm)
            : base(dataForm)
        {
        }

        /// <summary>
        /// Writes the raw Value straight to the item; a view without a DataFormItem commits
        /// nothing.
        /// </summary>
        protected override void OnCommitValue(CustomNumericTextBox view)
        {
            if (view.DataFormItem != null)
            {
                this.DataForm.ItemManager.SetValue(view.DataFormItem, view.Value);
            }
        }

        protected override CustomNumericTextBox OnCreateEditorView(DataFormItem dataFormItem)
        {
            return new CustomNumericTextBox() { DataFormItem = dataFormItem };
        }

        protected override void OnInitializeView(DataFormItem dataFormItem, CustomNumericTextBox view)
        {
            // The standard "c" format string shows the value as currency for the current culture.
            view.FormatString = "c";
            view.Value = this.DataForm.ItemManager.GetValue(dataFormItem);
            view.IsReadOnly = dataFormItem.IsReadOnly;

            base.OnInitializeView(dataFormItem, view);
        }

        protected override void OnUnWireEvents(CustomNumericTextBox view)
        {
            view.ValueChanged -= this.OnValueChanged;
        }

        /// <summary>
        /// Commits on every value change, so the field always holds the box's latest value.
        /// </summary>
        private void OnValueChanged(object sender, ValueEventArgs e)
        {
            this.OnCommitValue(sender as CustomNumericTextBox);
        }

        protected override void OnWireEvents(CustomNumericTextBox view)
        {
            view.ValueChanged += this.OnValueChanged;
        }
    }
}
