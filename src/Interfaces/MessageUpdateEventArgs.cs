/*
 * Carries one MessageItem for a message update event.
 */
using System;

namespace TimesheetExpress.Interfaces
{
    public class MessageUpdateEventArgs : EventArgs
    {
        public MessageItem message;
    }
}
