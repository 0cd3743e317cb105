/*
 * Time picker used as a data form editor; it remembers the form item it edits so the editor can
 * write the picked time back to that item.
 */
using Syncfusion.XForms.DataForm;
using Xamarin.Forms;

namespace TimesheetExpress.Renderers
{
    public class CustomTimePicker : TimePicker
    {
        public DataFormItem DataFormItem { get; set; }
    }
}
