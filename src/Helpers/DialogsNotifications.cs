namespace TimesheetExpress.Helpers
{
    public static class DialogsNotifications
    {
        /// <summary>
        /// True while an alert is on screen, so a sync does not raise another one over it.
        /// </summary>
        public static bool IsAlertBeingShown { get; set; }
    }
}
