/*
 * Data form editor that edits only the time of day of a DateTime field, through a CustomTimePicker
 * in 24-hour HH:mm format, and keeps the field's date. The value's date is captured when the view
 * is initialized or updated. Each commit rebuilds a DateTime from that date plus the picker's hours
 * and minutes. Any property change on the picker triggers a commit.
 */
using Syncfusion.XForms.DataForm;
using Syncfusion.XForms.DataForm.Editors;
using TimesheetExpress.Renderers;

namespace TimesheetExpress.Extensions
{
    public class CustomTimePickerEditor : DataFormEditor<CustomTimePicker>
    {
        /// <summary>
        /// Date part reused on every commit; it is set only when the field held a value at
        /// initialization or update.
        /// </summary>
        System.DateTime sourceDateTime;

        public CustomTimePickerEditor(SfDataForm dataForm)
            : base(dataForm)
        {
        }

        protected override CustomTimePicker OnCreateEditorView(DataFormItem dataFormItem)
        {
            return new CustomTimePicker() { DataFormItem = dataFormItem, Format = "HH:mm" };
        }

        protected override void OnInitializeView(DataFormItem dataFormItem, CustomTimePicker view)
        {
            if (this.DataForm.ItemManager.GetValue(dataFormItem) != null)
            {
                System.DateTime d = (System.DateTime)this.DataForm.ItemManager.GetValue(dataFormItem);

                sourceDateTime = d;

                view.Time = d.TimeOfDay;
                // The enabled state is set only when the field had a value; an empty field leaves
                // the picker's default.
                view.IsEnabled = !dataFormItem.IsReadOnly;
            }

            base.OnInitializeView(dataFormItem, view);
        }

        protected override void OnCommitValue(CustomTimePicker view)
        {
            base.OnCommitValue(view);

            if (view.Time.Hours >= 0)
            {
                if (view.Time.Minutes >= 0)
                {
                    if (sourceDateTime != default(System.DateTime))
                    {
                        if (view.DataFormItem != null)
                        {
                            // Seconds are zeroed: a source time of 08:15:30 with the picker at
                            // 17:45 stores the same day at 17:45:00.
                            System.DateTime targetDateTime = new System.DateTime(sourceDateTime.Year, sourceDateTime.Month,
                                sourceDateTime.Day, view.Time.Hours, view.Time.Minutes, 0);

                            this.DataForm.ItemManager.SetValue(view.DataFormItem, targetDateTime);
                        }
                    }
                }
            }
        }

        void OnPropertyChanged(object sender, System.EventArgs e)
        {
            this.OnCommitValue(sender as CustomTimePicker);
        }

        protected override void OnUnWireEvents(CustomTimePicker view)
        {
            view.PropertyChanged -= OnPropertyChanged;
        }

        /// <summary>
        /// Refreshes the shown time and the date part kept for commits; a value that is not a
        /// DateTime leaves both unchanged.
        /// </summary>
        protected override void OnUpdateValue(DataFormItem dataFormItem, CustomTimePicker view)
        {
            var val = this.DataForm.ItemManager.GetValue(dataFormItem);

            if (val is System.DateTime)
            {
                System.DateTime d = (System.DateTime)val;

                sourceDateTime = d;
                view.Time = d.TimeOfDay;
            }
        }

        protected override void OnWireEvents(CustomTimePicker view)
        {
            view.PropertyChanged += OnPropertyChanged;
        }
    }
}
