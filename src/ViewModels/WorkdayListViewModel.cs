/*
 * The weekly working hours view model: the user's workdays (one per day of each week of the
 * working cycle), the one being edited, saving and deleting, and the shift reminders. Reminders
 * are for subscribers only; each workday with its reminder on gives a reminder before and at the
 * start and stop of the shift and of its break, each week.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Extensions;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.ViewModels
{
    public class WorkdayListViewModel : ViewModelBase
    {
        #region Declaration
        public bool IsDeletingItem;
        public bool IsEditingItem;

        public CommonTypes CommonTypes = new CommonTypes();
        public WorkdayItem CurrentItem { get; set; }
        public SystemSettingItem SystemSettings { get; set; }
        public ObservableCollection<WorkdayItem> WorkdayList { get; set; }
        #endregion

        #region Public methods
        public async Task DeleteWorkday(WorkdayItem workdayItem)
        {
            await DB.WorkdayManager.DeleteTaskAsync(workdayItem);
            WorkdayList?.Remove(workdayItem);

            DB.PushAllBackground(false);
        }

        public async Task RetrieveData()
        {
            SystemSettings = await DB.RetrieveSystemSettingItem(Global.CurrentUserId);
            Global.SyncToViewModels(SystemSettings);
            Global.SyncToViewModels(await DB.RetrieveWorkdayItems(Global.CurrentUserId));
        }

        /// <summary>
        /// A new workday joins the list once saved; with pushChanges it goes to the cloud in the
        /// background.
        /// </summary>
        public async Task SaveWorkday(WorkdayItem workdayItem, bool pushChanges)
        {
            await DB.SaveWorkdayItem(workdayItem);

            if (WorkdayList != null && !WorkdayList.Contains(workdayItem))
                WorkdayList.Add(workdayItem);

            if (pushChanges)
                DB.PushAllBackground(false);
        }

        /// <summary>
        /// Replaces the reminders on the device with those of the workdays whose reminder is on.
        /// False when reminders can't be set: no subscription or no notification service.
        /// </summary>
        public async Task<bool> SetReminders()
        {
            var manager = DependencyService.Get<ILocalNotificationManager>();
            if (!Global.HasSubscription || manager == null)
                return false;

            if (WorkdayList == null || SystemSettings == null)
                await RetrieveData();

            var reminders = new List<UserReminderItem>();
            var weekStartDate = SystemSettings.CurrentWeekStartDate;

            foreach (var workday in WorkdayList.Where(x => x.ShiftReminderEnabled))
            {
                workday.CalculateStartStop(weekStartDate);

                AddReminder(reminders, workday, UserReminderType.ShiftEarlyStart, workday.StartDateTime, "Your shift starts soon");
                AddReminder(reminders, workday, UserReminderType.ShiftStart, workday.StartDateTime, "Your shift starts now");
                if (workday.BreakStopTime > workday.BreakStartTime)
                {
                    AddReminder(reminders, workday, UserReminderType.BreakEarlyStart, workday.BreakStartDateTime, "Your break starts soon");
                    AddReminder(reminders, workday, UserReminderType.BreakStart, workday.BreakStartDateTime, "Your break starts now");
                    AddReminder(reminders, workday, UserReminderType.BreakEarlyStop, workday.BreakStopDateTime, "Your break ends soon");
                    AddReminder(reminders, workday, UserReminderType.BreakStop, workday.BreakStopDateTime, "Your break ends now");
                }
                AddReminder(reminders, workday, UserReminderType.ShiftEarlyStop, workday.StopDateTime, "Your shift ends soon");
                AddReminder(reminders, workday, UserReminderType.ShiftStop, workday.StopDateTime, "Your shift ends now");
            }

            manager.RemoveRemindersFromDevice(false);
            manager.SaveRemindersToDevice(reminders);
            manager.ScheduleReminders(reminders);

            return true;
        }

        /// <summary>
        /// Re-numbers the workdays after the user's first day of the week changed, so each keeps
        /// its weekday.
        /// </summary>
        public async Task UpdateWorkingDaysOfWeek()
        {
            var workdays = await DB.RetrieveWorkdayItems(Global.CurrentUserId);
            var userDaysOfWeek = CommonTypes.WeekDays.ToUserDaysOfWeek();

            foreach (var workday in workdays)
            {
                var day = userDaysOfWeek.FirstOrDefault(x => x.DayOfWeekDescription == workday.DayOfWeekDescription);
                if (day != null && day.DayOfWeekIndex != workday.DayOfWeekIndex)
                {
                    workday.DayOfWeekIndex = day.DayOfWeekIndex;
                    await DB.SaveWorkdayItem(workday);
                }
            }

            Global.SyncToViewModels(await DB.RetrieveWorkdayItems(Global.CurrentUserId));
            DB.PushAllBackground(false);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// The reminder starts one week back, so MoveToNextPeriodFromNow brings it to its next
        /// occurrence from today and sets its notify time and title.
        /// </summary>
        static void AddReminder(List<UserReminderItem> reminders, WorkdayItem workday, UserReminderType reminderType, DateTime dateTime, string body)
        {
            var reminder = new UserReminderItem
            {
                ReminderBody = body,
                ReminderDateTime = dateTime.AddDays(-7),
                ReminderDayOfWeekIndex = workday.DayOfWeekIndex,
                ReminderDescription = workday.DayOfWeekDescription,
                ReminderId = reminders.Count + 1,
                ReminderType = reminderType,
                UserId = Global.CurrentUserId,
            }.MoveToNextPeriodFromNow();

            if (reminder != null)
            {
                reminder.ReminderDayOfWeekIndex = workday.DayOfWeekIndex;
                reminders.Add(reminder);
            }
        }
        #endregion
    }
}
