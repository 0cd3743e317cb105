/*
 * How the screen reacts to the soft keyboard: pan, resize or unspecified.
 */
namespace TimesheetExpress.Interfaces
{
    public enum SoftInputMode
    {
        Pan,
        Resize,
        Unspecified      
    }
}
