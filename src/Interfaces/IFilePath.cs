/*
 * Maps a file name to a full path in local storage.
 */
namespace TimesheetExpress.Interfaces
{
    public interface IFilePath
    {
        string GetLocalFilePath(string filename);
    }
}
