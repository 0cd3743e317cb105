/*
 * Names three list selection edits: clearing all, selecting all and toggling.
 */
namespace TimesheetExpress.Extensions
{
    public enum ListViewEditAction
    {
        ClearAll,
        SelectAll,
        Toggle
    }
}
