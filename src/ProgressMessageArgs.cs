/*
 * Progress of a long export, raised to the page: start, busy text, part done of total, reset and
 * completion.
 */
using System;

namespace TimesheetExpress
{
    public class ProgressMessageArgs : EventArgs
    {
        public string BusyMessage { get; set; }
        public int CurrentPart { get; set; }
        public bool IsBusyMessage { get; set; }
        public bool IsCompleting { get; set; }
        public bool IsProgressMessage { get; set; }
        public bool IsResetting { get; set; }
        public bool IsStarting { get; set; }
        public string ProgressMessage { get; set; }
        public int TotalParts { get; set; }
    }
}
