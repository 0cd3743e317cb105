/*
 * Names three selection edits: clearing all, selecting all and toggling.
 */
namespace TimesheetExpress.Extensions
{
    public enum DataGridEditAction
    {
        ClearAll,
        SelectAll,
        Toggle
    }
}
