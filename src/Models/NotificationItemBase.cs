/*
 * Carries one notification message's data: conversation, message, team, team member and user
 * identifiers, sender name, titles, text, system data, incoming and push flags, and sent, read and
 * last-updated timestamps. Every member is an auto-property, so setting one raises no change
 * notification even though the class derives from TimesheetExpressData.
 */
using System;

namespace TimesheetExpress.Models
{
	public class NotificationItemBase : TimesheetExpressData
	{

		#region Properties
		public bool CanSendPush { get; set; }
		public string NotificationConversationId { get; set; }
		public bool NotificationIsIncoming { get; set; }
		public DateTimeOffset NotificationLastUpdatedUTC { get; set; }
		public string NotificationMessageId { get; set; }
		public string NotificationMessageTitle { get; set; }
		public DateTimeOffset NotificationReadDateTimeUTC { get; set; }
		public string NotificationSentByUserName { get; set; }
        public DateTimeOffset NotificationSentDateTimeUTC { get; set; }
		public string NotificationSystemData { get; set; }
		public string NotificationTeamId { get; set; }
		public string NotificationTeamMemberId { get; set; }
		public string NotificationText { get; set; }
		public string NotificationTitle { get; set; }
		public string NotificationUserId { get; set; }

        #endregion
	}
}
