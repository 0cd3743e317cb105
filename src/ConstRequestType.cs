/*
 * Request codes stored in MessageItem.MessageRequestType. They are the same codes as
 * Models.MessageRequestType None, Confirm, Task and Saved; ALL_REQUESTS only selects every kind.
 */
namespace TimesheetExpress
{
    public static class ConstRequestType
    {
        public const int NORMAL = 0;
        public const int PLEASE_CONFIRM = 1;
        public const int PLEASE_UPDATE = 2;
        public const int REMINDER = 3;
        public const int ALL_REQUESTS = 99;
    }
}
