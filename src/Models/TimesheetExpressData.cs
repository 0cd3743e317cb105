/*
 * Base of every table model and list item. It carries the columns the cloud tables keep for each
 * row (id, version, created, updated, deleted) and the owner's user id, raises property changes
 * for bound views, and exposes the error list that SfDataForm reads through INotifyDataErrorInfo
 * while IsAllowValidation is on. The selection and modification flags serve the pages only, so
 * they are kept out of the store and the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace TimesheetExpress.Models
{
    public class TimesheetExpressData : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        bool isSelected;
        bool isCheckVisible;

        #region Properties
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("createdAt")]
        public DateTimeOffset? CreatedAt { get; set; }
        [JsonProperty("updatedAt")]
        public DateTimeOffset? UpdatedAt { get; set; }
        [JsonProperty("deleted")]
        public bool Deleted { get; set; }

        public string UserId { get; set; }

        [JsonIgnore]
        public List<string> Errors { get; set; } = new List<string>();
        [JsonIgnore]
        public bool HasErrors { get; set; }
        [JsonIgnore]
        public bool IsAllowValidation { get; set; }
        [JsonIgnore]
        public bool IsModified { get; set; }
        [JsonIgnore]
        public bool IsModifiedImage { get; set; }
        [JsonIgnore]
        public bool IsVisible { get; set; }
        [JsonIgnore]
        public bool IsSwipeSelected { get; set; }
        [JsonIgnore]
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                NotifyPropertyChanged();
            }
        }
        [JsonIgnore]
        public bool IsCheckVisible
        {
            get { return isCheckVisible; }
            set
            {
                isCheckVisible = value;
                NotifyPropertyChanged();
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public void SetSelected(bool isSelected = true)
        {
            IsSelected = isSelected;
        }

        #region Validation
        public virtual IEnumerable GetErrors(string propertyName)
        {
            return null;
        }

        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// An empty property name tells bound views that every property may have changed.
        /// </summary>
        public virtual void RefreshUI()
        {
            NotifyPropertyChanged(string.Empty);
        }
        #endregion
    }
}
