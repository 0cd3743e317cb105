using System.Collections.Generic;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.Interfaces
{
    /// <summary>
    /// Schedules, shows, cancels and clears local reminder notifications by integer id. It also
    /// saves reminder lists to the device, loads them back, and computes reminders from today
    /// onward from a given list.
    /// </summary>
    public interface ILocalNotificationManager
    {
        void CancelReminder(int id);
        List<UserReminderItem> CalculateRemindersFromToday(List<UserReminderItem> reminders);
        List<UserReminderItem> LoadRemindersFromDevice();
        void RemoveReminderFromTray(int id);
        void RemoveRemindersFromDevice(bool canClearSystemTray);
        void SaveRemindersToDevice(List<UserReminderItem> reminders);
        void ScheduleReminder(UserReminderItem reminder);
        void ScheduleReminders(List<UserReminderItem> reminders);
        void Show(UserReminderItem reminder);
    }
}
