/*
 * Record comparers for the data grids' sorted columns. The grid tells each comparer the column's
 * direction, and a descending column reverses the order.
 */
using System;
using System.Collections.Generic;
using Syncfusion.Data;
using TimesheetExpress.Models;

namespace TimesheetExpress.Helpers
{
    /// <summary>
    /// Sorts grid rows by a key that each subclass takes from its record type. A row of another
    /// type, or one with a null key, counts as null, and nulls sort first in ascending order.
    /// </summary>
    public abstract class RecordComparer<T> : IComparer<object>, ISortDirection
    {
        public ListSortDirection SortDirection { get; set; }

        protected abstract IComparable Key(T record);

        public int Compare(object x, object y)
        {
            var a = x is T tx ? Key(tx) : null;
            var b = y is T ty ? Key(ty) : null;
            // Two nulls are equal and a null key on the left sorts first. A non-null key compares
            // through its own CompareTo, so for strings "alpha" against null gives a positive
            // result.
            int result = a == null ? (b == null ? 0 : -1) : a.CompareTo(b);
            return SortDirection == ListSortDirection.Descending ? -result : result;
        }
    }

    public class CategoryDescriptionComparer : RecordComparer<CategoryItem>
    {
        /// <summary>
        /// Lower-casing the key makes the sort ignore case.
        /// </summary>
        protected override IComparable Key(CategoryItem record) => record.CategoryDescription?.ToLowerInvariant();
    }

    public class ConversationLastUpdatedComparer : RecordComparer<MessageItem>
    {
        protected override IComparable Key(MessageItem record) => record.MessageLastUpdatedUTC;
    }

    public class TeamMemberNameComparer : RecordComparer<TeamMemberItem>
    {
        protected override IComparable Key(TeamMemberItem record) => record.MemberName?.ToLowerInvariant();
    }

    public class TimesheetStartDateTimeComparer : RecordComparer<TimesheetItem>
    {
        protected override IComparable Key(TimesheetItem record) => record.TimesheetStartDateTime;
    }

    /// <summary>
    /// Takes TeamName from either a team member or a team, so rows of both kinds sort together. The
    /// comparison ignores case, and a missing name sorts before any name.
    /// </summary>
    public class TeamNameComparer : IComparer<object>, ISortDirection
    {
        public ListSortDirection SortDirection { get; set; }

        public int Compare(object x, object y)
        {
            int result = string.Compare(TeamName(x), TeamName(y), StringComparison.OrdinalIgnoreCase);
            return SortDirection == ListSortDirection.Descending ? -result : result;
        }

        static string TeamName(object record) => (record as TeamMemberItem)?.TeamName ?? (record as TeamItem)?.TeamName;
    }
}
