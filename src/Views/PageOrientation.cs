/*
 * Layout direction of a page: horizontal or vertical.
 */
namespace TimesheetExpress.Views
{
    public enum PageOrientation
    {
        Horizontal,
        Vertical
    }
}
