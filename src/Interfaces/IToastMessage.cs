using System.Threading.Tasks;

namespace TimesheetExpress.Interfaces
{
    /// <summary>
    /// Shows short alert messages, either directly or as an awaitable task, and has an IsEnabled
    /// switch.
    /// </summary>
    public interface IToastMessage
    {
        bool IsEnabled { get; set; }
        void ShowAlert(string message);
        Task ShowAlertAsync(string message);
    }
}
