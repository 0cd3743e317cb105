using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Helpers;
using Xamarin.Forms;

namespace TimesheetExpress.Extensions
{
    /// <summary>
    /// Grid colours of the flyout menu: the menu's rows on the list background, the picked entry
    /// highlighted.
    /// </summary>
    public class CustomGridMenuStyle : DataGridStyle
    {
        public override Color GetRecordBackgroundColor() => Colors.ListBackgroundColor;

        public override Color GetSelectionBackgroundColor() => Colors.ListItemSelectedColor;
    }
}
