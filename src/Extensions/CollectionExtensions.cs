/*
 * Extension methods over ObservableCollection lists of view-model items. They add items in bulk,
 * clear selection, swipe and check flags, find the first item dated in the current week, pick the
 * week of a repeating workday cycle, replace an item by Id, and build the timesheet hierarchy.
 * CalculateLevelsAndTotals is the main routine. It resets each TimesheetItem and works out
 * parents, nesting levels and durations on a sorted copy of the list. It then writes those back
 * onto the original items and raises property-changed events so bound views refresh. Several
 * methods use Select(...).ToList() only to run a mutating lambda over every item, and the list
 * produced is discarded.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TimesheetExpress.Models;

namespace TimesheetExpress.Extensions
{

    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds items one at a time in enumeration order, so the collection raises a separate
        /// CollectionChanged notification for each added item.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
                collection.Add(item);
        }

        // TimesheetItem
        public static void CalculateLevelsAndTotals(this ObservableCollection<TimesheetItem> collection,  bool subtractSpannedTime=false)
		{
            // A null collection is ignored. Every item is reset first, so the result never depends
            // on the Parent, level or duration left by an earlier call.
            if (collection != null)
            {
                // Set default values
                collection.Select(x =>
                {
                    // Runs for every item because of the trailing ToList. TimesheetWorkedTicks is
                    // cleared here and is not set again by this method.
                    x.TimesheetLevel = 0;
                    x.CategoryDescriptionSort = x.CategoryDescription;
                    x.Parent = null;
                    x.ParentId = null;
                    x.TimesheetWorkedHoursMins = new System.TimeSpan(0, 0, 0);
                    x.TimesheetWorkedTicks = 0;
                    x.TimesheetHasChildren = false;
                    return x;
                }).ToList();

                // Sort required
                collection
                    .Where(x => (x.CategoryId == "1"))
                    .Select(x =>
                    {
                        // Category "1" sort keys get the prefix "01 " and category "2" keys get
                        // "02 ". Among items with the same start and stop, category "1" therefore
                        // sorts ahead of category "2" in the ordered copy below.
                        x.CategoryDescriptionSort = "01 " + x.CategoryDescription;
                        return x;
                    }).ToList();

                // Sort required
                collection
                    .Where(x => (x.CategoryId == "2"))
                    .Select(x =>
                    {
                        x.CategoryDescriptionSort = "02 " + x.CategoryDescription;
                        return x;
                    }).ToList();


                // Take a local ordered copy to work from
                List<TimesheetItem> ordered_collection = new List<TimesheetItem>(collection)
                    .OrderBy(x => x.TimesheetStartDateTime)
                    .ThenByDescending(x => x.TimesheetStopDateTime)
                    .ThenBy(x => x.CategoryDescriptionSort.ToString()).ToList();

                // Ordering by start ascending, then stop descending, puts the earliest-starting
                // and longest enclosing item ahead of shorter ones. The parent search below
                // therefore returns the outermost enclosing item, not the nearest one. Example:
                // with A 09:00-17:00, B 12:00-14:00 and C 12:30-13:00, C gets parent A at level 1,
                // not B.
                foreach (TimesheetItem currentTimesheet in ordered_collection)
                {
                    // The duration comes from the UTC times and is set for every item, including
                    // expenses and items not yet stopped, before those are skipped below.
                    currentTimesheet.TimesheetWorkedHoursMins = (currentTimesheet.TimesheetStopDateTimeUTC - currentTimesheet.TimesheetStartDateTimeUTC);

                    // Ignore Expenses
                    if (currentTimesheet.TimesheetIsExpense)
                        continue;
                    // Items with ActiveTimesheetStopped false keep level 0 and no parent. They can
                    // still be picked as another item's parent, because the search below filters
                    // on neither this flag nor the expense flag.
                    if (currentTimesheet.ActiveTimesheetStopped == false)
                        continue;

                    // This will find the parents and children, and set their levels accordingly.
                    TimesheetItem parent = ordered_collection.Where(parent => parent.Id != currentTimesheet.Id &&
                                                                              parent.TimesheetStartDateTime.CompareTo(currentTimesheet.TimesheetStartDateTime) <= 0 &&
                                                                              parent.TimesheetStopDateTime.CompareTo(currentTimesheet.TimesheetStopDateTime) >= 0).FirstOrDefault();

                    // A match is any item with a different Id whose span contains the current
                    // span, boundaries included, so an item with exactly the same start and stop
                    // also qualifies.
                    if (parent != null)
                    {
                        // Note that here in this context in this single if statement, operational can be a child event of operational
                        if (parent.CategoryId != "1" &&
                            currentTimesheet.CategoryId == "1")
                        {
                            // Taken together, the four checks below mean that a category "1" or
                            // "2" item whose matched parent has exactly the same start and stop
                            // gets no parent and stays at level 0, whatever the parent's category.
                            // Items of other categories with an identical-span match still become
                            // children. Example: a category "2" item 12:00-13:00 matched to
                            // another 12:00-13:00 item stays top level.
                            if (parent.TimesheetStartDateTime.CompareTo(currentTimesheet.TimesheetStartDateTime) == 0)
                            {
                                if (parent.TimesheetStopDateTime.CompareTo(currentTimesheet.TimesheetStopDateTime) == 0)
                                {
                                    parent = null;
                                    // The continue also skips setting TimesheetHasChildren on that
                                    // parent and skips the level cap.
                                    continue;
                                }
                            }
                        }
                        // Note that here in this context in this single if statement, non operational can be a child event of non operational
                        if (parent.CategoryId != "2" &&
                            currentTimesheet.CategoryId == "2")
                        {
                            if (parent.TimesheetStartDateTime.CompareTo(currentTimesheet.TimesheetStartDateTime) == 0)
                            {
                                if (parent.TimesheetStopDateTime.CompareTo(currentTimesheet.TimesheetStopDateTime) == 0)
                                {
                                    parent = null;
                                    continue;
                                }
                            }
                        }

                        if (parent.CategoryId == "1" &&
                            currentTimesheet.CategoryId == "1")
                        {
                            if (parent.TimesheetStartDateTime.CompareTo(currentTimesheet.TimesheetStartDateTime) == 0)
                            {
                                if (parent.TimesheetStopDateTime.CompareTo(currentTimesheet.TimesheetStopDateTime) == 0)
                                {
                                    parent = null;
                                    continue;
                                }
                            }
                        }
                        if (parent.CategoryId == "2" &&
                            currentTimesheet.CategoryId == "2")
                        {
                            if (parent.TimesheetStartDateTime.CompareTo(currentTimesheet.TimesheetStartDateTime) == 0)
                            {
                                if (parent.TimesheetStopDateTime.CompareTo(currentTimesheet.TimesheetStopDateTime) == 0)
                                {
                                    parent = null;
                                    continue;
                                }
                            }
                        }


                        // If we get this far the parent should be correct
                        
                        parent.TimesheetHasChildren = true;
                        // Uses the parent's level as it stands at this point in the pass, so the
                        // result relies on the parent having been visited earlier in the ordered
                        // copy.
                        currentTimesheet.TimesheetLevel = parent.TimesheetLevel + 1;
                        currentTimesheet.Parent = parent;
                        currentTimesheet.ParentId = parent.Id;
                    }

                    // To Bind the Adorners we use triggers based upon Level.
                    // We only have 2 levels defined at present
                    // So we set this here to a max of 2
                    if (currentTimesheet.TimesheetLevel > 2)
                    {
                        currentTimesheet.TimesheetLevel = 2;
                    }
                }


                // These settings are required for binding to work correctly
                foreach (TimesheetItem item in collection)
                {
                    // Find the matching item in our ordered copy
                    // We use match to sync up our copy
                    TimesheetItem timesheet = ordered_collection.FirstOrDefault(x => x.Id == item.Id);
                    // Items are matched to the ordered copy by Id. If Ids are duplicated, every
                    // duplicate takes the values of the first match.
                    if (timesheet != null)
                    {
                        if (timesheet.Parent is TimesheetItem parent2)
                        {
                            // The adorner ui needs to know the ids when multi level
                            item.Parent = parent2;
                            item.ParentId = parent2.Id;

                            // Spanned Timesheets will have the time of the child events
                            // subtracted from the parent.

                            // This means a parent event spanning a work day (operational child)
                            // and some lunch or other (non equational child) will work, but having
                            // parent event which is 15:00->17:00 and 2 child events 15:00->16:00 & 16:00->17:00
                            // will end up with 0.
                            if (subtractSpannedTime)
                            {
                                // Each child's own duration is subtracted from its direct Parent,
                                // and the result is clamped at zero after each subtraction.
                                // Example: a parent 08:00-17:00 (9 h) with children 12:00-13:00
                                // and 15:00-15:30 ends with 7 h 30 min.
                                parent2.TimesheetWorkedHoursMins -= item.TimesheetWorkedHoursMins;
                                if (parent2.TimesheetWorkedHoursMins.TotalMinutes < 0)
                                    parent2.TimesheetWorkedHoursMins = new System.TimeSpan(0, 0, 0);
                            }
                        }

                        // Level and children flag are copied from the matched entry. An item with
                        // no match keeps the values from the reset at the start.
                        item.TimesheetLevel = timesheet.TimesheetLevel;
                        item.TimesheetHasChildren = timesheet.TimesheetHasChildren;
                    }

                    // The period index is recomputed from the start date for every item, matched
                    // or not.
                    item.TimesheetPeriodIndex = item.TimesheetStartDate.CalculatePeriodIndex();

                    // To enable binding to work correctly doing this for new ids if loaded
                    // from a different ordering e.g. from server without above sorting applied
                    item.NotifyPropertyChanged(nameof(item.Parent));
                    item.NotifyPropertyChanged(nameof(item.TimesheetHasChildren));
                    // TimesheetIconSize and TimesheetLevelMargin are never assigned here, but they
                    // are raised alongside the level and children flag so any bindings on them are
                    // read again.
                    item.NotifyPropertyChanged(nameof(item.TimesheetIconSize));
                    item.NotifyPropertyChanged(nameof(item.TimesheetLevel));
                    item.NotifyPropertyChanged(nameof(item.TimesheetLevelMargin));
                }
            }
		}


        // CategoryItem
        public static void DeselectAll(this ObservableCollection<CategoryItem> collection, bool isClearCheck = false)
        {
            // A null collection is ignored. Every item loses both its selection and its swipe
            // selection. Only when isClearCheck is true does a second pass also turn off
            // IsCheckVisible.
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSelected = false;
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();

                if (isClearCheck)
                    collection.Select(x =>
                    {
                        x.IsCheckVisible = false;
                        return x;
                    }).ToList();
            }
        }


        // MessageItem
        public static void DeselectAll(this ObservableCollection<MessageItem> collection, bool isClearCheck = false)
        {
            // Same steps as the CategoryItem overload, applied to MessageItem.
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSelected = false;
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();

                if (isClearCheck)
                    collection.Select(x =>
                    {
                        x.IsCheckVisible = false;
                        return x;
                    }).ToList();
            }
        }


        // TimesheetItem
        public static void DeselectAll(this ObservableCollection<TimesheetItem> collection, bool isClearCheck = false)
        {
            // Same steps as the CategoryItem overload, applied to TimesheetItem.
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSelected = false;
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();

                if (isClearCheck)
                    collection.Select(x =>
                    {
                        x.IsCheckVisible = false;
                        return x;
                    }).ToList();
            }
        }


        // SettingListItem
        public static void DeselectAll(this ObservableCollection<SettingListItem> collection, bool isClearCheck = false)
        {
            // Same steps as the CategoryItem overload, applied to SettingListItem.
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSelected = false;
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();

                if (isClearCheck)
                    collection.Select(x =>
                    {
                        x.IsCheckVisible = false;
                        return x;
                    }).ToList();
            }
        }


        // TeamItem
        public static void DeselectAll(this ObservableCollection<TeamItem> collection, bool isClearCheck = false)
        {
            // Same steps as the CategoryItem overload, applied to TeamItem.
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSelected = false;
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();

                if (isClearCheck)
                    collection.Select(x =>
                    {
                        x.IsCheckVisible = false;
                        return x;
                    }).ToList();
            }
        }


        // TeamMemberItem
        public static void DeselectAll(this ObservableCollection<TeamMemberItem> collection, bool isClearCheck = false)
        {
            // Same steps as the CategoryItem overload, applied to TeamMemberItem.
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSelected = false;
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();

                if (isClearCheck)
                    collection.Select(x =>
                    {
                        x.IsCheckVisible = false;
                        return x;
                    }).ToList();
            }
        }


        // WorkdayItem
        public static void DeselectAll(this ObservableCollection<WorkdayItem> collection, bool isClearCheck = false)
        {
            // Same steps as the CategoryItem overload, applied to WorkdayItem.
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSelected = false;
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();

                if (isClearCheck)
                    collection.Select(x =>
                    {
                        x.IsCheckVisible = false;
                        return x;
                    }).ToList();
            }
        }


        /// <summary>
        /// Clears only IsSwipeSelected and leaves IsSelected and IsCheckVisible as they are. A null
        /// collection is ignored.
        /// </summary>
        public static void DeselectAllSwipes(this ObservableCollection<TimesheetItem> collection)
        {
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();
            }
        }

        /// <summary>
        /// Same as the TimesheetItem overload, applied to WorkdayItem.
        /// </summary>
        public static void DeselectAllSwipes(this ObservableCollection<WorkdayItem> collection)
        {
            if (collection != null)
            {
                collection.Select(x =>
                {
                    x.IsSwipeSelected = false;
                    return x;
                }).ToList();
            }
        }


        public static MessageItem FindFirstTimesheetThisWeek(this ObservableCollection<MessageItem> collection)
        {
            if (collection != null)
            {
                // The week start is today's date moved back by the FromMonday offset for today's
                // weekday. DaysBetween from that start must then fall between 0 and 6 inclusive.
                System.DateTime weekStartDateTime = System.DateTime.Today.AddDays(-System.DateTime.Today.DayOfWeek.FromMonday());
                // Scans in collection order and returns the first hit, which need not be the
                // earliest-dated item this week. A null, empty or unmatched collection returns
                // null.
                for (int index = 0; index < collection.Count; index++)
                {
                    MessageItem message = collection[index];
                    // Messages are tested on MessageLastUpdated, while the TimesheetItem overload
                    // tests TimesheetStartDate.
                    int days = weekStartDateTime.DaysBetween(message.MessageLastUpdated);
                    if (days >= 0 && days <= 6)
                    {
                        // Found first timesheet this week.
                        return message;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as the MessageItem overload, keyed on TimesheetStartDate.
        /// </summary>
        public static TimesheetItem FindFirstTimesheetThisWeek(this ObservableCollection<TimesheetItem> collection)
        {
            if (collection != null)
            {
                System.DateTime weekStartDateTime = System.DateTime.Today.AddDays(-System.DateTime.Today.DayOfWeek.FromMonday());
                for (int index = 0; index < collection.Count; index++)
                {
                    TimesheetItem timesheet = collection[index];
                    int days = weekStartDateTime.DaysBetween(timesheet.TimesheetStartDate);
                    if (days >= 0 && days <= 6)
                    {
                        // Found first timesheet this week.
                        return timesheet;
                    }
                }
            }

            return null;
        }

        public static List<WorkdayItem> GetCurrentWorkingWeek(this ObservableCollection<WorkdayItem> collection, System.DateTime systemStartDate, System.DateTime currentWeekStartDate, int weeksInCycle)
        {
            // Returns null when the collection is null or weeksInCycle is not positive. This guard
            // also keeps the modulo below from dividing by zero.
            if (collection != null && weeksInCycle > 0)
            {
                // Counts whole weeks elapsed since systemStartDate, measured from today rather
                // than from currentWeekStartDate. Integer division truncates, so 13 days gives 1.
                int count = System.DateTime.Today.Subtract(systemStartDate).Days / 7;
				// Position in the repeating cycle. Example: 20 days gives count 2, so weekIndex 0
				// when weeksInCycle is 2, while 10 days gives 1. A start date more than a week
				// after today yields a negative weekIndex, because C# % keeps the sign of the
				// dividend.
				var weekIndex = (count % weeksInCycle);
                List<WorkdayItem> newTimeSheet = collection
                    .Where(x => x.WeekIndex == weekIndex)
                    .OrderBy(x => x.DayOfWeekIndex).ToList();

                foreach (WorkdayItem item in newTimeSheet)
                {
                    // Each item of the chosen week has its start and stop worked out against
                    // currentWeekStartDate, in DayOfWeekIndex order.
                    item.CalculateStartStop(currentWeekStartDate);
                }

                return newTimeSheet;
            }

            return null;
        }

        public static void ReplaceItem(this ObservableCollection<TimesheetItem> collection, TimesheetItem timesheet)
        {
            // Pairs each element with its position and takes the first whose Id matches. The value
            // -1 means no match, and then nothing changes. Only the first of any duplicate Ids is
            // replaced.
            int indexToMatch = collection
                .Select((item, index) => new { Index = index, Timesheet = item })
                .Where(item => item.Timesheet.Id == timesheet.Id)
                .FirstOrDefault()?.Index ?? -1;
            if (indexToMatch >= 0)
            {
                // Setting through the indexer replaces the element in place, so the collection
                // raises one Replace notification rather than a remove and an add.
                collection[indexToMatch] = timesheet;
            }
        }
	}
}
