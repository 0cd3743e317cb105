using System;
using TimesheetExpress.Interfaces;
namespace TimesheetExpress.Interfaces
{
    /// <summary>
    /// Tracks whether the soft keyboard is shown, sets how the screen adjusts to it, and raises
    /// shown and hidden events.
    /// </summary>
    public interface IKeyboardManager
    {
        bool IsShown { get; set; }
        void SetSoftInputMode(SoftInputMode resizeMode);

        event EventHandler<KeyboardEventArgs> OnKeyboardShown;
        event EventHandler<KeyboardEventArgs> OnKeyboardHidden;
    }
}
