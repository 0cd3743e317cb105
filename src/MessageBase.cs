/*
 * Message (client/server coordinated table definition). One table holds both conversations
 * (MessageIsConversation) and the messages in them; every participant owns a copy (UserId), and a
 * recipient's copy points at the sender's message through MessageSourceId. Request and response
 * codes are the ConstRequestType and ConstMessageStatus values.
 */
using System;

namespace TimesheetExpress
{
    public class MessageBase : Models.TimesheetExpressData
    {
        #region Properties
        public int MessageBadgeCountUnread { get; set; }
        public bool CanSendPush { get; set; }
        public string MessageConversationId { get; set; }
        public string MessageConversationImageId { get; set; }
        public string MessageConversationSummary { get; set; }
        public string MessageData { get; set; }
        public bool MessageIsConversation { get; set; }
        public bool MessageIsIncoming { get; set; }
        public DateTimeOffset MessageLastUpdatedUTC { get; set; }
        public DateTimeOffset MessageReadDateTimeUTC { get; set; }
        public string MessageRecipientTeamInfos { get; set; }
        public string MessageRecipientUserInfos { get; set; }
        public int MessageRequestType { get; set; }
        public string MessageResponseData { get; set; }
        public int MessageResponseType { get; set; }
        public string MessageSentByUserName { get; set; }
        public DateTimeOffset MessageSentDateTimeUTC { get; set; }
        public string MessageSourceId { get; set; }
        public int MessageStatus { get; set; }
        #endregion
    }
}
