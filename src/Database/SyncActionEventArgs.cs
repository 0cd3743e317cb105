/*
 * Carries a sync action and its message arguments to event handlers.
 */
using System;
using TimesheetExpress.Interfaces;

namespace TimesheetExpress.Database
{
    public class SyncActionEventArgs : EventArgs
    {
        public SyncAction action;
        public MessageEventArgs messageEventArgs;
    }
}
