/*
 * Supplies Syncfusion data form pick lists by lookup name, taking fixed lists from a CommonTypes
 * instance and categories from the list given to the constructor.
 */
using Syncfusion.XForms.DataForm;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using TimesheetExpress.Models;

namespace TimesheetExpress.Extensions
{
    public class SourceProviderExt : SourceProvider
    {
        public ObservableCollection<CategoryItem> CategoryList;
        public TimesheetExpress.Models.CommonTypes Settings = new TimesheetExpress.Models.CommonTypes();

        public SourceProviderExt()
        {
        }

        public SourceProviderExt(ObservableCollection<CategoryItem> categoryList)
        {
            this.CategoryList = categoryList;
        }

        /// <summary>
        /// Names are compared exactly; CategoryIdLookup without a category list, and any unknown
        /// name, fall through to an empty list.
        /// </summary>
        public override IList GetSource(string sourceName)
        {
            if (sourceName == "TimesheetApprovalStatusLookup")
            {
                return Settings.ApprovalStatusList;
            }
            else if (sourceName == "CategoryIdLookup" && CategoryList != null)
            {
                // Copies the categories into a new list and sorts that copy by description, so the
                // caller's collection keeps its own order.
                return (from x in new System.Collections.Generic.List<CategoryItem>(CategoryList) orderby x.CategoryDescription ascending select x).ToList();
            }
            else if (sourceName == "DayOfWeekIndexLookup")
            {
                // Weekdays are renumbered so the current user's week start comes first.
                return Settings.WeekDays.ToUserDaysOfWeek();
            }
            else if (sourceName == "WeekIndexLookup")
            {
                return Settings.WeekList;
            }
            else if (sourceName == "WeeksInPeriodIndexLookup")
            {
                return Settings.WeeksInPeriodList;
            }
            else if (sourceName == "DistanceUnitIndexLookup")
            {
                return Settings.DistanceUnitList;
            }

            return new System.Collections.Generic.List<string>();
        }
    }
}
