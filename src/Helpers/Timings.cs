/*
 * Shared delay values; as non-readonly static fields, any code can change them.
 */
namespace TimesheetExpress.Helpers
{
    public static class Timings
    {
        public static int DelayFormClose = 250;
        public static int DelayFormOpen = 50;
        public static int DelaySlideUpClose = 3000;
    }
}
