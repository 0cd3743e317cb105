/*
 * Message editor of the chat page. EndEditing closes the keyboard unless a send in progress has
 * turned IsAllowEndEditing off.
 */
using Xamarin.Forms;

namespace TimesheetExpress.Renderers
{
    public class CustomEditor : Editor
    {
        public bool IsAllowEndEditing { get; set; } = true;

        public void EndEditing()
        {
            if (IsAllowEndEditing)
                Unfocus();
        }
    }
}
