namespace TimesheetExpress.ViewModels
{
    /// <summary>
    /// The timesheet view model the Export page works with: it keeps its own filter settings and
    /// lists apart from the Timesheets page's.
    /// </summary>
    public class ExportViewModel : TimesheetListViewModel
    {
    }
}
