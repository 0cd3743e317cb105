/*
 * Describes one weekly reminder: its schedule time, the time to notify, display text and type.
 * MoveToNextPeriodFromNow does not change the reminder it is called on. It returns a new reminder
 * moved forward by whole weeks until it falls on or after today. The new reminder gets a notify
 * time and title chosen by its type, or is null when the type is Unknown.
 */
using System;

using TimesheetExpress.Extensions;

namespace TimesheetExpress.Models
{
    public class UserReminderItem
    {

        public string ReminderBody { get; set; }

        public int ReminderDayOfWeekIndex { get; set; }

        public string ReminderDescription { get; set; }

        public int ReminderIconId { get; set; }

        public int ReminderId { get; set; }

        public DateTime ReminderNotifyDateTime { get; set; }

        public DateTime ReminderDateTime { get; set; }

        public bool ReminderShowNow { get; set; }

        public string ReminderTitle { get; set; }

        public UserReminderType ReminderType { get; set; }

        public string UserId { get; set; }

        public UserReminderItem()
        {
            // Reminders start out not shown immediately. The rolled-forward copy relies on this
            // default, since the flag is not copied.
            ReminderShowNow = false;
        }

        public UserReminderItem MoveToNextPeriodFromNow()
        {

            // Unknown reminders cannot be rescheduled and give null, so callers must check the
            // result.
            if (this.ReminderType != UserReminderType.Unknown)
            {
                int _attemptLimit = 0; 
                DateTime currentDate = DateTime.Now;
                // The first step is always one week, so a reminder already in the future still
                // moves on by seven days.
                DateTime nextReminderDate = this.ReminderDateTime.AddDays(7);
                // Dates are compared without their times and stop as soon as the next date is
                // today or later. The post-increment allows 52 extra steps, so the total advance
                // is at most 53 weeks. Example: a reminder 20 days ago moves to 13 days ago, then
                // 6 days ago, then 1 day ahead. Older reminders can stay in the past.
                while (nextReminderDate.Date.ToUniversalTime() < currentDate.Date.ToUniversalTime() && (_attemptLimit++ < 52))
                {
                    nextReminderDate = nextReminderDate.AddDays(7);
                }

                // The copy keeps body, description, id and type but takes the user id from the
                // current global user. The icon id and day-of-week index are not copied and keep
                // their defaults.
                UserReminderItem userReminder = new UserReminderItem()
                {
                    ReminderBody = this.ReminderBody,
                    ReminderDateTime = nextReminderDate,
                    ReminderDescription = this.ReminderDescription,
                    ReminderId = this.ReminderId,
                    ReminderType = this.ReminderType,
                    UserId = Global.CurrentUserId,
                };

                // Early reminders notify ahead of the scheduled time: 15 minutes for shifts and 5
                // minutes for breaks. For example, a ShiftEarlyStart at 09:00 notifies at 08:45.
                // All other types notify at the scheduled time.
                switch (userReminder.ReminderType)
                {
                    case UserReminderType.ShiftEarlyStart:
                        userReminder.ReminderNotifyDateTime = nextReminderDate.AddMinutes(-15);
                        userReminder.ReminderTitle = "Shift Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                    case UserReminderType.ShiftStart:
                        userReminder.ReminderNotifyDateTime = nextReminderDate;
                        userReminder.ReminderTitle = "Shift Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                    case UserReminderType.BreakEarlyStart:
                        userReminder.ReminderNotifyDateTime = nextReminderDate.AddMinutes(-5);
                        userReminder.ReminderTitle = "Break Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                    case UserReminderType.BreakStart:
                        userReminder.ReminderNotifyDateTime = nextReminderDate;
                        userReminder.ReminderTitle = "Break Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                    case UserReminderType.BreakEarlyStop:
                        userReminder.ReminderNotifyDateTime = nextReminderDate.AddMinutes(-5);
                        userReminder.ReminderTitle = "Break Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                    case UserReminderType.BreakStop:
                        userReminder.ReminderNotifyDateTime = nextReminderDate;
                        userReminder.ReminderTitle = "Break Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                    case UserReminderType.ShiftEarlyStop:
                        userReminder.ReminderNotifyDateTime = nextReminderDate.AddMinutes(-15);
                        userReminder.ReminderTitle = "Shift Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                    case UserReminderType.ShiftStop:
                        userReminder.ReminderNotifyDateTime = nextReminderDate;
                        userReminder.ReminderTitle = "Shift Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                    // Types not listed are treated as a shift reminder that notifies at the
                    // scheduled time.
                    default:
                        userReminder.ReminderNotifyDateTime = nextReminderDate;
                        userReminder.ReminderTitle = "Shift Reminder - " + nextReminderDate.ToHumanDayOfWeek();
                        break;
                }

                

                return userReminder;
            }

            return null;
        }

    }


}
