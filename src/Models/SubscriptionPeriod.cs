/*
 * Subscription lengths: one, three, six or twelve months.
 */
namespace TimesheetExpress.Models
{
    public enum SubscriptionPeriod
    {
        OneMonth,
        ThreeMonths,
        SixMonths,
        TwelveMonths
    }
}
