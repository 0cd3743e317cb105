/*
 * Keeps one shared, reassignable animation duration for animation code to read.
 */
namespace TimesheetExpress
{
    public static class Indicators
    {
        public static int AnimationDuration = 100;
    }
}
