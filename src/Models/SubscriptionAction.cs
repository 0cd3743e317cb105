/*
 * Whether a subscription purchase is a first sign-up or a renewal.
 */
namespace TimesheetExpress.Models
{
    public enum SubscriptionAction
    {
        SigningUp,
        Renewing
    }
}
