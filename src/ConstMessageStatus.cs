/*
 * Response codes stored in MessageItem.MessageResponseType.
 */
namespace TimesheetExpress
{
    public static class ConstMessageStatus
    {
        public const int UNCONFIRMED = 0;
        public const int CONFIRMED = 1;
        public const int REJECTED = 2;
        public const int COMPLETED = 3;
    }
}
