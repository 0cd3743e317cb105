namespace TimesheetExpress.Models
{
    /// <summary>
    /// Stored in UserItem.UserSubscriptionType: a user started on the device without an account,
    /// a registered user, and a user with a purchased subscription.
    /// </summary>
    public enum UserSubscriptionType
    {
        None,
        Device,
        Registered,
        Paid
    };
}
