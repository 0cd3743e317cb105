/*
 * One person a message goes to, stored as JSON in MessageItem.MessageRecipientUserInfos. Two
 * infos are equal when they name the same recipient id.
 */
namespace TimesheetExpress
{
    public class RecipientInfo
    {
        public string RecipientEmail { get; set; }
        public string RecipientId { get; set; }
        public string RecipientImageId { get; set; }
        public string RecipientName { get; set; }

        public override bool Equals(object obj)
        {
            return obj is RecipientInfo other && other.RecipientId == RecipientId;
        }

        public override int GetHashCode()
        {
            return RecipientId == null ? 0 : RecipientId.GetHashCode();
        }
    }
}
