/*
 * This head's local notifications (what the Android alarm and notification services do): a
 * scheduled reminder is shown when its notify time comes (on the text screen), saved reminders are
 * kept as JSON in the device folder, and a repeating shift reminder is scheduled again for its next
 * week once shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using Xamarin.Forms;
using Xamarin.Forms.Headless;

[assembly: Dependency(typeof(TimesheetExpress.Host.LocalNotificationManager))]

namespace TimesheetExpress.Host
{
    public class LocalNotificationManager : ILocalNotificationManager
    {
        readonly List<UserReminderItem> scheduled = new List<UserReminderItem>();
        object tickingLoop;

        static string RemindersFile => Path.Combine(DeviceFolder.Path, "reminders.json");

        public IReadOnlyList<UserReminderItem> Scheduled => scheduled;

        public List<UserReminderItem> CalculateRemindersFromToday(List<UserReminderItem> reminders)
        {
            return reminders.Select(x => x.MoveToNextPeriodFromNow()).Where(x => x != null).ToList();
        }

        public void CancelReminder(int id)
        {
            scheduled.RemoveAll(x => x.ReminderId == id);
        }

        public List<UserReminderItem> LoadRemindersFromDevice()
        {
            return File.Exists(RemindersFile)
                ? JsonConvert.DeserializeObject<List<UserReminderItem>>(File.ReadAllText(RemindersFile))
                : new List<UserReminderItem>();
        }

        public void RemoveReminderFromTray(int id)
        {
        }

        public void RemoveRemindersFromDevice(bool canClearSystemTray)
        {
            scheduled.RemoveAll(x => x.ReminderType != UserReminderType.Unknown);
            File.Delete(RemindersFile);
        }

        public void SaveRemindersToDevice(List<UserReminderItem> reminders)
        {
            File.WriteAllText(RemindersFile, JsonConvert.SerializeObject(reminders));
        }

        public void ScheduleReminder(UserReminderItem reminder)
        {
            if (reminder.ReminderShowNow || reminder.ReminderNotifyDateTime <= DateTime.Now)
            {
                Show(reminder);
                return;
            }

            scheduled.Add(reminder);
            if (tickingLoop != HeadlessForms.Loop)
            {
                tickingLoop = HeadlessForms.Loop;
                Device.StartTimer(TimeSpan.FromSeconds(1), ShowDueReminders);
            }
        }

        public void ScheduleReminders(List<UserReminderItem> reminders)
        {
            foreach (var reminder in reminders)
                ScheduleReminder(reminder);
        }

        public void Show(UserReminderItem reminder)
        {
            HeadlessForms.Notices.Add(reminder.ReminderTitle + ": " + reminder.ReminderBody);
        }

        bool ShowDueReminders()
        {
            foreach (var reminder in scheduled.Where(x => x.ReminderNotifyDateTime <= DateTime.Now).ToList())
            {
                scheduled.Remove(reminder);
                Show(reminder);

                var next = reminder.MoveToNextPeriodFromNow();
                if (next != null)
                    ScheduleReminder(next);
            }
            return true;
        }
    }
}
