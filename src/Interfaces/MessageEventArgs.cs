/*
 * Holds the fields of one incoming message and sorts it into kinds by matching upper-cased phrases
 * in messageData. IsBasic, which requires both messageData and messageTitle, guards every other
 * test, and && short-circuits, so ToUpper is never called on a null messageData.
 */
namespace TimesheetExpress.Interfaces
{
    public class MessageEventArgs : System.EventArgs
    {
        public string conversationId;
        public string messageData;
        public string messageId;
        public string messageTitle;
        public string systemData;
        public string teamId;
        public string teamMemberId;
        public string userId;

        public bool IsApprovalMessage
        {
            get
            {
                // Matching is case-insensitive only through ToUpper: text containing "has
                // approved" upper-cases to "HAS APPROVED" and counts.
                return IsBasic && (messageData.ToUpper().Contains("HAS SUBMITTED") || messageData.ToUpper().Contains("HAS APPROVED") || messageData.ToUpper().Contains("HAS UNAPPROVED"));
            }
        }

        public bool IsBasic
        {
            get
            {
                return (!string.IsNullOrEmpty(messageData)) && (!string.IsNullOrEmpty(messageTitle));
            }
        }

        public bool IsChatMessage
        {
            get
            {
                // A chat message also needs conversationId and messageId. The phrase tests don't
                // exclude chat messages, so one message can be both chat and approval.
                return IsBasic && (!string.IsNullOrEmpty(conversationId)) && (!string.IsNullOrEmpty(messageId));
            }
        }

        public bool IsShareCategoryMessage
        {
            get
            {
                // The spaces around each phrase require words on both sides, so text that begins
                // with "has shared" does not match.
                return IsBasic && (messageData.ToUpper().Contains(" HAS SHARED ") || messageData.ToUpper().Contains(" HAS UNSHARED "));
            }
        }

        /// <summary>
        /// Every other kind already requires IsBasic, so this is true exactly when messageData or
        /// messageTitle is empty.
        /// </summary>
        public bool IsOther
        {
            get
            {
                return (!IsBasic && !IsApprovalMessage && !IsChatMessage && !IsTeamMessage);
            }
        }

        public bool IsTeamMessage
        {
            get
            {
                // The joined, left, invited and removed phrases must be followed by an opening
                // double quote, as in has joined "Crew". The auto-activation phrase also counts,
                // so such a message is both a team message and
                // IsTeamLeaderHasAutoActivatedMessage.
                return IsBasic && (messageData.ToUpper().Contains("HAS JOINED \"") || messageData.ToUpper().Contains("HAS LEFT \"") || messageData.ToUpper().Contains("YOU HAVE BEEN INVITED TO JOIN \"") || messageData.ToUpper().Contains("YOU HAVE BEEN REMOVED FROM \"") || messageData.ToUpper().Contains("ONE OR MORE TEAMS HAVE BEEN ACTIVATED BY TEAM LEADER"));
            }
        }

        public bool IsTeamLeaderHasAutoActivatedMessage
        {
            get
            {
                return IsBasic && messageData.ToUpper().Contains("ONE OR MORE TEAMS HAVE BEEN ACTIVATED BY TEAM LEADER");
            }
        }
    }
}
