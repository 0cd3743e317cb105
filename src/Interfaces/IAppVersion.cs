/*
 * Reports the app's version string and its numeric build number.
 */
namespace TimesheetExpress.Interfaces
{
    public interface IAppVersion
    {
        string GetVersion();
        int GetBuild();
    }
}
