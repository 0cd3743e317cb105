/*
 * Empty internal class with only a parameterless constructor and no state.
 */
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    internal class Snippets
    {
        public Snippets()
        {
        }
    }
}
