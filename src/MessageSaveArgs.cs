/*
 * What a sent message needs to be saved for one recipient: the conversation, the text and time,
 * the recipient and all recipients, and the recipient's copy of the message once created.
 */
using System;
using System.Collections.Generic;

namespace TimesheetExpress
{
    public class MessageSaveArgs
    {
        public string ConversationId { get; set; }
        public DateTime DateTimeNow { get; set; }
        public bool IsAddingConversation { get; set; }
        public RecipientInfo LastRecipientInfo { get; set; }
        public string MessageData { get; set; }
        public string MessageSourceId { get; set; }
        public RecipientInfo RecipientInfo { get; set; }
        public List<RecipientInfo> RecipientInfos { get; set; }
        public MessageItem RecipientMessage { get; set; }
    }
}
