using System.Threading.Tasks;

namespace TimesheetExpress.Interfaces
{
    /// <summary>
    /// Saves stream content under a file name and content type for viewing or mailing, and returns
    /// a success flag.
    /// </summary>
    public interface IFileSave
    {
        Task<bool> SaveAndView(string emailTo, string filename, string contentType, System.IO.MemoryStream stream, bool isMailOnly = false);
    }
}
