/*
 * Renumbers weekday items so the current user's week start day becomes index 0, and returns them
 * sorted by that new index.
 */
using System.Collections.Generic;
using System.Linq;

namespace TimesheetExpress.Extensions
{
    public static class ListExtensions
    {
        public static List<TimesheetExpress.Models.CommonTypes.DayOfWeekItem>
            ToUserDaysOfWeek(this List<TimesheetExpress.Models.CommonTypes.DayOfWeekItem> list)
        {
            var newList = new List<TimesheetExpress.Models.CommonTypes.DayOfWeekItem>();
            // When Global.CurrentUser is null the offset stays 0, so every index is kept as given.
            int userWeekStartDayOfWeek = 0;

            if (Global.CurrentUser != null)
            {
                userWeekStartDayOfWeek = Global.CurrentUser.UserStartDayOfWeek;
            }

            foreach (var x in list)
            {
                // Each item is cloned so the caller's list keeps its original indexes.
                var y = x.Clone();

                // Days before the start wrap to the end: with start 1, index 0 becomes 0 + (7 - 1)
                // = 6, and index 3 becomes 3 - 1 = 2.
                if (x.DayOfWeekIndex < userWeekStartDayOfWeek)
                {
                    y.DayOfWeekIndex = x.DayOfWeekIndex + (7 - userWeekStartDayOfWeek);
                }
                else
                {
                    y.DayOfWeekIndex = x.DayOfWeekIndex - userWeekStartDayOfWeek;
                }

                newList.Add(y);
            }

            return newList.OrderBy(_ => _.DayOfWeekIndex).ToList();
        }
    }
}
