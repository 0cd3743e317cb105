/*
 * Activity category (client/server coordinated table definition). A category gives a new
 * timesheet its description, rate, billable, expense, job, tax, auto-stop, route-tracking and
 * notes defaults. Ids "1" (Worked Hours) and "2" (Break) are built in and never saved. A category
 * shared by a team leader is stored as a copy owned by the member, with CategorySourceId holding
 * the leader's category id; such a copy is read-only for the member. The UI properties wrap the
 * stored ones for the data form and are kept out of the store.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace TimesheetExpress.Models
{
    public class CategoryItem : TimesheetExpressData
    {
        #region Properties
        public string CategoryDescription { get; set; }
        public bool CategoryIncludesTax { get; set; }
        public bool CategoryIsAutoStop { get; set; }
        public bool CategoryIsBillable { get; set; }
        public bool CategoryIsExpense { get; set; }
        public bool CategoryIsJob { get; set; }
        public bool CategoryIsLiveTrack { get; set; }
        public string CategoryNotes { get; set; }
        public decimal CategoryRate { get; set; }
        public string CategorySourceId { get; set; }
        #endregion

        #region UI Properties
        [JsonIgnore]
        public bool CategoryIsReadOnly
        {
            get { return !string.IsNullOrEmpty(CategorySourceId); }
        }
        [JsonIgnore]
        public string CategoryIsBillableDescription
        {
            get { return CategoryIsBillable ? "Billable" : "Non-Billable"; }
        }

        [Required(ErrorMessage = "Description cannot be blank")]
        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 2)]
        [JsonIgnore]
        public string CategoryDescriptionUI
        {
            get { return CategoryDescription; }
            set
            {
                CategoryDescription = value;
                NotifyPropertyChanged("CategoryDescriptionUI");
            }
        }
        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 2)]
        [JsonIgnore]
        public decimal CategoryRateUI
        {
            get { return CategoryRate; }
            set
            {
                CategoryRate = value;
                NotifyPropertyChanged("CategoryRateUI");
            }
        }
        [JsonIgnore]
        public bool CategoryIsBillableUI
        {
            get { return CategoryIsBillable; }
            set
            {
                CategoryIsBillable = value;
                NotifyPropertyChanged("CategoryIsBillableUI");
            }
        }
        [JsonIgnore]
        public bool CategoryIsExpenseUI
        {
            get { return CategoryIsExpense; }
            set
            {
                CategoryIsExpense = value;
                NotifyPropertyChanged("CategoryIsExpenseUI");
            }
        }
        [JsonIgnore]
        public bool CategoryIsLiveTrackUI
        {
            get { return CategoryIsLiveTrack; }
            set
            {
                CategoryIsLiveTrack = value;
                NotifyPropertyChanged("CategoryIsLiveTrackUI");
            }
        }
        [JsonIgnore]
        public bool CategoryIncludesTaxUI
        {
            get { return CategoryIncludesTax; }
            set
            {
                CategoryIncludesTax = value;
                NotifyPropertyChanged("CategoryIncludesTaxUI");
            }
        }
        [JsonIgnore]
        public bool CategoryIsJobUI
        {
            get { return CategoryIsJob; }
            set
            {
                CategoryIsJob = value;
                NotifyPropertyChanged("CategoryIsJobUI");
            }
        }
        [JsonIgnore]
        public bool CategoryIsAutoStopUI
        {
            get { return CategoryIsAutoStop; }
            set
            {
                CategoryIsAutoStop = value;
                NotifyPropertyChanged("CategoryIsAutoStopUI");
            }
        }
        [DataType(DataType.MultilineText)]
        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 2)]
        [JsonIgnore]
        public string CategoryNotesMulti
        {
            get { return CategoryNotes; }
            set
            {
                CategoryNotes = value;
                NotifyPropertyChanged("CategoryNotesMulti");
            }
        }
        #endregion
    }
}
