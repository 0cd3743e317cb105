/*
 * Holds one message together with display-only values that are kept out of JSON and derived from
 * the request type, response type, direction and timestamps. These values drive labels, colors,
 * visibility and read or unread font weight. Recipient names start as a JSON string:
 * CalculateRecipientInfo parses it into a list, then CalculateRecipientUserNames joins every name
 * except the current user's. CopyProperties overwrites this instance from another message.
 * RefreshUI raises a change notification for every public property, so bound views re-read all the
 * derived values.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;

namespace TimesheetExpress
{
	public class MessageItem : MessageBase
	{
		/// <summary>
		/// Like every JsonIgnore member below, this is left out of serialization; these members
		/// hold view state or values computed from the serialized base fields.
		/// </summary>
		[JsonIgnore]
		public ObservableCollection<MessageItem> Messages { get; set; }
		[JsonIgnore]
		public List<RecipientInfo> MessageRecipientUserInfoList;
		[JsonIgnore]
		public Models.MessageActionType MessageAction { get; set; }
		[JsonIgnore]
		public bool MessageIsAnimated;
		[JsonIgnore]
		public bool MessageIsEditing;
		[JsonIgnore]
		public string MessageDeliverySummary
		{
			// The sender name and the short human form of the sent time, joined by a single space.
			get { return $"{MessageSentByUserName} {MessageSentDateTimeUTC.ToHumanDateTimeShort()}"; }
		}
		[JsonIgnore]
		public string MessageImage { get; set; }
		[JsonIgnore]
		public bool MessageIsEditable
		{
			// Outgoing messages are always editable, but incoming ones only when they ask for a
			// confirmation or an update, so an incoming REMINDER or NORMAL message is read-only.
			get { return (!MessageIsIncoming || (MessageIsIncoming && MessageRequestType == ConstRequestType.PLEASE_CONFIRM) || (MessageIsIncoming && MessageRequestType == ConstRequestType.PLEASE_UPDATE)); }
		}
		[JsonIgnore]
		public FontAttributes MessageIsReadFontAttributes
		{
			get
			{
				// A read time in or before 1900, such as the default DateTimeOffset in year 1,
				// counts as unread and shows bold; any later year counts as read.
				if (MessageReadDateTimeUTC.DateTime.Year > 1900)
				{
					return FontAttributes.None;
				}
				else
				{
					return FontAttributes.Bold;
				}
			}
		}
		[JsonIgnore]
		public DateTime MessageLastUpdated
		{
			get { return MessageLastUpdatedUTC.DateTime; }
			set
			{
				// Assigning a DateTime to the DateTimeOffset field takes the offset from the
				// value's Kind, which is zero for Utc and the local offset otherwise.
				MessageLastUpdatedUTC = value;
				NotifyPropertyChanged();
			}
		}
		[JsonIgnore]
		public string MessageLastUpdatedUI
		{
			get { return MessageLastUpdatedUTC.ToHumanDateTimeShort(); }
		}
		[JsonIgnore]
		public string MessageRecipientUserNames { get; set; }
		[JsonIgnore]
		public Color MessageRequestIncomingColor
		{
			get
			{
				switch (MessageRequestType)
				{
					// Every request type except REMINDER gets Tomato, unknown values included,
					// while REMINDER uses the shared incoming color.
					case ConstRequestType.ALL_REQUESTS:
						return Color.Tomato;
					case ConstRequestType.PLEASE_CONFIRM:
						return Color.Tomato;
					case ConstRequestType.PLEASE_UPDATE:
						return Color.Tomato;
					case ConstRequestType.REMINDER:
						return Colors.MessageIncomingColor;
					default:
						return Color.Tomato;
				}
			}
		}
		[JsonIgnore]
		public Color MessageRequestOutgoingColor
		{
			get
			{
				switch (MessageRequestType)
				{
					// Same mapping as the incoming color, with Orange in place of Tomato.
					case ConstRequestType.ALL_REQUESTS:
						return Color.Orange;
					case ConstRequestType.PLEASE_CONFIRM:
						return Color.Orange;
					case ConstRequestType.PLEASE_UPDATE:
						return Color.Orange;
					case ConstRequestType.REMINDER:
						return Colors.MessageOutgoingColor;
					default:
						return Color.Orange;
				}
			}
		}
		[JsonIgnore]
		public string MessageRequestTypeDescription
		{
			get
			{
				switch (MessageRequestType)
				{
					// Confirm and update requests are worded by direction: an incoming
					// PLEASE_UPDATE reads "Please Update Task" and an outgoing one reads "Task";
					// REMINDER shows "Archived", and NORMAL and unknown types show nothing.
					case ConstRequestType.NORMAL:
						return "";
					case ConstRequestType.PLEASE_CONFIRM:
						if (MessageIsIncoming)
							return "Please Confirm";
						else
							return "Confirmation";
					case ConstRequestType.PLEASE_UPDATE:
						if (MessageIsIncoming)
							return "Please Update Task";
						else
							return "Task";
					case ConstRequestType.REMINDER:
						return "Archived";
					default:
						return "";
				}
			}
		}
		[JsonIgnore]
		public bool MessageRequestTypeIsVisible
		{
			get
			{
				switch (MessageRequestType)
				{
					// Visible for exactly the three request types that get a non-empty description
					// above.
					case ConstRequestType.NORMAL:
						return false;
					case ConstRequestType.PLEASE_CONFIRM:
						return true;
					case ConstRequestType.PLEASE_UPDATE:
						return true;
					case ConstRequestType.REMINDER:
						return true;
					default:
						return false;
				}
			}
		}
		[JsonIgnore]
		public Color MessageRequestTypeTextColor
		{
			get
			{
				switch (MessageRequestType)
				{
					case ConstRequestType.NORMAL:
						return Color.DarkSlateGray;
					case ConstRequestType.PLEASE_CONFIRM:
						{
							if (MessageIsIncoming)
								return Color.White;
							else
								return Color.White;
						}
					case ConstRequestType.PLEASE_UPDATE:
						{
							if (MessageIsIncoming)
								return Color.White;
							else
								return Color.White;
						}
					case ConstRequestType.REMINDER:
						{
							if (MessageIsIncoming)
								return Color.DarkSlateGray;
							else
								return Color.White;
						}
					default:
						return Color.DarkSlateGray;
				}
			}
		}
		[JsonIgnore]
		public bool MessageResponseDataIsVisible
		{
			get
			{
				return !String.IsNullOrEmpty(MessageResponseData);
			}
		}
		[JsonIgnore]
		public string MessageResponseTypeBackgroundColor
		{
			get
			{
				// Returns a color name as text rather than a Color; only CONFIRMED and REJECTED
				// get a visible background, the same two cases MessageResponseTypeIsVisible shows.
				switch (MessageResponseType)
				{
					case ConstMessageStatus.CONFIRMED:
						return "Tomato";
					case ConstMessageStatus.REJECTED:
						return "Orange";
					default:
						return "Transparent";
				}
			}
		}
		[JsonIgnore]
		public bool MessageResponseTypeIsVisible
		{
			get
			{
				switch (MessageResponseType)
				{
					case ConstMessageStatus.UNCONFIRMED:
						return false;
					case ConstMessageStatus.CONFIRMED:
						return true;
					case ConstMessageStatus.REJECTED:
						return true;
					case ConstMessageStatus.COMPLETED:
						return false;
					default:
						return false;
				}
			}
		}
		[JsonIgnore]
		public DateTime MessageSentDateTime
		{
			get { return MessageSentDateTimeUTC.DateTime; }
			set
			{
				MessageSentDateTimeUTC = value;
				NotifyPropertyChanged();
			}
		}
		[JsonIgnore]
		public string MessageSentDateTimeUI
		{
			get { return MessageSentDateTimeUTC.ToHumanDateTimeShort(); }
		}

		public void CalculateRecipientInfo()
		{
			// A null or empty JSON string leaves both the list and the joined names as they were.
			if (!string.IsNullOrEmpty(MessageRecipientUserInfos))
			{
				MessageRecipientUserInfoList = JsonConvert.DeserializeObject<List<RecipientInfo>>(MessageRecipientUserInfos);
				CalculateRecipientUserNames();
			}
		}

		public void CalculateRecipientUserNames()
		{
			MessageRecipientUserNames = "";
			if (MessageRecipientUserInfoList != null)
			{
				// The current user is left out, so recipients A, B and C, with A as
				// Global.CurrentUserId, give "B,C" (comma, no space); if the current user is the
				// only recipient, the names stay empty.
				List<RecipientInfo> recipients = MessageRecipientUserInfoList.Where(x => x.RecipientId != Global.CurrentUserId).ToList();
				if (recipients != null && recipients.Count > 0)
				{
					MessageRecipientUserNames = string.Join(",", recipients.Select(x => x.RecipientName).ToList());
				}
			}
		}

		/// <summary>
		/// Returns false and changes nothing when the source is null. Otherwise it copies the
		/// stored fields and recipient data and shares the source's recipient list instance;
		/// Messages, MessageAction and the animation and editing flags keep their current values.
		/// </summary>
		public bool CopyProperties(MessageItem sourceMessage)
		{
			if (sourceMessage != null)
			{
				Id = sourceMessage.Id;
				CanSendPush = sourceMessage.CanSendPush;
				IsModified = sourceMessage.IsModified;
				MessageConversationId = sourceMessage.MessageConversationId;
				MessageConversationImageId = sourceMessage.MessageConversationImageId;
				MessageConversationSummary = sourceMessage.MessageConversationSummary;
				MessageData = sourceMessage.MessageData;
				MessageImage = sourceMessage.MessageImage;
				MessageIsConversation = sourceMessage.MessageIsConversation;
				MessageIsIncoming = sourceMessage.MessageIsIncoming;
				// The setter raises a change notification, then the next line overwrites the
				// stored value with the source's exact DateTimeOffset rather than one rebuilt from
				// a DateTime, so this order must stay.
				MessageLastUpdated = sourceMessage.MessageLastUpdated;
				MessageLastUpdatedUTC = sourceMessage.MessageLastUpdatedUTC;
				MessageReadDateTimeUTC = sourceMessage.MessageReadDateTimeUTC;
				MessageRecipientTeamInfos = sourceMessage.MessageRecipientTeamInfos;
				MessageRecipientUserInfos = sourceMessage.MessageRecipientUserInfos;
				MessageRecipientUserInfoList = sourceMessage.MessageRecipientUserInfoList;
				MessageRecipientUserNames = sourceMessage.MessageRecipientUserNames;
				MessageResponseData = sourceMessage.MessageResponseData;
				MessageResponseType = sourceMessage.MessageResponseType;
				MessageRequestType = sourceMessage.MessageRequestType;
				MessageSentByUserName = sourceMessage.MessageSentByUserName;
				// The same notify-then-overwrite pairing as the last-updated time above.
				MessageSentDateTime = sourceMessage.MessageSentDateTime;
				MessageSentDateTimeUTC = sourceMessage.MessageSentDateTimeUTC;
				MessageStatus = sourceMessage.MessageStatus;
				MessageRequestType = sourceMessage.MessageRequestType;
				UserId = sourceMessage.UserId;
				return true;
			}
			else
			{
				return false;
			}
		}

		public override IEnumerable GetErrors(string propertyName)
		{
			// Error state is cleared on every call; a named property gets the empty list and a
			// null name gets null.
			Errors = new List<string>();
			HasErrors = false;

			if (propertyName != null)
			{
				return Errors;
			}
			else
			{
				return null;
			}
		}

		public override void RefreshUI()
		{
			// Reflection covers all public properties of the runtime type, inherited ones
			// included, so bindings re-read every derived display property.
			foreach (var property in this.GetType().GetProperties())
			{
				NotifyPropertyChanged(property.Name);
			}
		}

		/// <summary>
		/// CallerMemberName lets a setter call this with no argument and still pass its own
		/// property name to the base implementation.
		/// </summary>
		public override void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
		{
			base.NotifyPropertyChanged(propertyName);
		}
	}
}
