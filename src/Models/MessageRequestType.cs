namespace TimesheetExpress.Models
{
    /// <summary>
    /// The request a sender attaches to a message; the values are the ConstRequestType codes, and
    /// Booking is the response variant offered for bookings.
    /// </summary>
    public enum MessageRequestType
    {
        None,
        Confirm,
        Task,
        Saved,
        Booking
    };
}
