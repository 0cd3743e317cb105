/*
 * Decides whether one timesheet entry passes the current filter settings, writes the answer into
 * its IsVisible flag and returns it. Three checks run in a fixed order: the approval-status
 * filter, then the category and option filter, then the day-range filter. Each later check either
 * folds in the earlier result or keeps it. When neither the status filter nor the option filter is
 * on, the value IsVisible already held goes into the date check unchanged.
 */
using System;

using TimesheetExpress.Extensions;

namespace TimesheetExpress.Models
{
    public static class TimesheetItemExtensions
    {
        public static bool FilterTimesheet(this TimesheetItem timesheet, SystemSettingItem systemSettings)
        {
            if (systemSettings.AnyFilterOnStatus)
            {
                // The entry passes if its status is one of the statuses the settings include. With
                // every include flag off, nothing passes.
                timesheet.IsVisible =
                    (systemSettings.FilterIncludesPending && timesheet.TimesheetApprovalStatus == (int)ApprovalStatus.Pending)
                        ||
                    (systemSettings.FilterIncludesSubmitted && timesheet.TimesheetApprovalStatus == (int)ApprovalStatus.Submitted)
                        ||
                    (systemSettings.FilterIncludesApproved && timesheet.TimesheetApprovalStatus == (int)ApprovalStatus.Approved);
            }


            if (systemSettings.AnyFilterOnOptions)
            {
                // The status result counts only when the status filter is on, so the options alone
                // decide otherwise. Example: status filter on and the entry failed it, so options
                // cannot bring it back. Status filter off and the entry is category "2" with
                // breaks included, so it is visible.
                timesheet.IsVisible = (!systemSettings.AnyFilterOnStatus || timesheet.IsVisible)
                    &&
                    (
                        ((systemSettings.FilterIncludesWorkedHours && timesheet.CategoryId == "1"))
                        ||
                        (systemSettings.FilterIncludesBreaks && timesheet.CategoryId == "2")
                        ||
                        (systemSettings.FilterIncludesOther && timesheet.CategoryId != "1" && timesheet.CategoryId != "2" && !string.IsNullOrEmpty(timesheet.CategoryId))
                        ||
                        (systemSettings.FilterIncludesBillable && timesheet.TimesheetIsBillable == true)
                        ||
                        (systemSettings.FilterIncludesExpenses && timesheet.TimesheetIsExpense == true)
                        ||
                        (systemSettings.FilterIncludesJobs && timesheet.TimesheetIsJob == true)
                        ||
                        (systemSettings.FilterIncludesLiveTrack && timesheet.TimesheetHasTrack == true)
                        ||
                        (systemSettings.FilterIncludesNotes && !string.IsNullOrEmpty(timesheet.TimesheetNotesGeneral))
                        ||
                        (systemSettings.FilterIncludesImages && timesheet.TimesheetHasImage == true)
                    );
            }

            // For Today, only entries whose local start date equals the current local date keep
            // their earlier result. Any other entry becomes hidden.
            if (systemSettings.FilterVisibleDaysIndex == (int)FilterDayRange.Today)
            {
                timesheet.IsVisible = timesheet.TimesheetStartDate.Date == DateTime.Now.Date ? timesheet.IsVisible : false;
            }
            else if (systemSettings.FilterVisibleDaysIndex != (int)FilterDayRange.All)
            {
                // The range is inclusive at both ends and ends today. With FilterVisibleDays 7,
                // entries from 7 days back up to today pass. Entries dated in the future fail.
                timesheet.IsVisible = (timesheet.IsVisible) && (timesheet.TimesheetStartDate.Date <= DateTime.Now.Date) && (timesheet.TimesheetStartDate.Date >= DateTime.Now.Date.AddDays(-systemSettings.FilterVisibleDays));
            }

            return timesheet.IsVisible;
        }
    }

}
