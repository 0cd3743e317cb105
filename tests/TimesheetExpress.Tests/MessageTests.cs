// Messages between the phones of two team members (J33-J37): a subscriber's feature (a free user gets
// the upgrade page); conversations, sending and starting them with team contacts, reading with pushes
// from the other phone, requests and responses, deleting. Max joins Lea's team and so shares her licence.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Syncfusion.SfAutoComplete.XForms;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;
using static TimesheetExpress.Tests.TeamTests;

namespace TimesheetExpress.Tests
{
    public class MessageTests
    {
        /// <summary>Max (registered free) has joined Lea's team "Crew"; his phone is on the team list.</summary>
        static (string max, string lea) Team(Backend backend)
        {
            var (max, lea) = Invited(backend);
            Start(backend, max);
            OpenTeams(0);
            Answer("acceptButton");
            Phone.Until(() => Global.HasSubscription);
            return (max, lea);
        }

        static void OpenMessages()
        {
            // The menu prints Messages alone on its line or followed by " | " and a suffix, such
            // as a badge count or UPGRADE. Either form counts as present.
            Phone.Until(() => Menu().Contains("Messages\n") || Menu().Contains("Messages | "));
            Driver.Menu("Messages");
            Phone.On<MessageConversationPage>();
        }

        /// <summary>On the chat page: picks the contacts by name (a new conversation), types and sends.</summary>
        static void Send(Backend backend, string text, params string[] to)
        {
            Phone.Until(() => Driver.Find<SfAutoComplete>("autoComplete").DataSource != null);
            // The autocomplete is driven by index, so each name is found in its data source. With
            // no names given, the recipient already picked on the page is used.
            var contacts = ((IEnumerable<object>)Driver.Find<SfAutoComplete>("autoComplete").DataSource).Cast<RecipientInfo>().ToList();
            foreach (var name in to)
                Driver.Pick("autoComplete", contacts.FindIndex(c => c.RecipientName == name));
            Driver.Type("messageEditor", text);
            Driver.Tap("sendButton");
            // Send waits until the backend holds the recipient's incoming copy of the text, so a
            // send that stores nothing times out here.
            Phone.Until(() => Messages(backend).Any(m => (string)m["MessageData"] == text && (bool)m["MessageIsIncoming"]));
        }

        /// <summary>The chat page's messages: sender and text.</summary>
        static string Chat() => string.Join("\n", Driver.Rows(Driver.Find<Syncfusion.ListView.XForms.SfListView>("listView")).Cast<MessageItem>().Select(m => m.MessageSentByUserName + ": " + m.MessageData));

        /// <summary>
        /// Backend rows not flagged deleted, split by MessageIsConversation: false gives message
        /// rows, true gives conversation summary rows.
        /// </summary>
        static JToken[] Messages(Backend backend, bool conversations = false) =>
            backend.Rows("MessageItem").Where(m => (bool)m["MessageIsConversation"] == conversations && !(bool)m["deleted"]).ToArray();

        /// <summary>
        /// The other phone's next message reaching the backend while this phone runs (one phone runs at a
        /// time here): a copy of a row that phone wrote, with the new text, as its next sync would send it.
        /// </summary>
        static void Arrives(Backend backend, JToken like, string text, string conversationId = null)
        {
            // Copies the model row without the backend-managed fields (version, createdAt,
            // updatedAt, deleted), so the backend sets them anew on insert.
            var row = new JObject(((JObject)like).Properties().Where(p => !new[] { "version", "createdAt", "updatedAt", "deleted" }.Contains(p.Name)));
            // A new id makes the POST insert a row instead of clashing with the copied one.
            row["id"] = System.Guid.NewGuid().ToString();
            row["MessageData"] = row["MessageConversationSummary"] = text;
            row["MessageSentDateTimeUTC"] = row["MessageLastUpdatedUTC"] = System.DateTimeOffset.UtcNow;
            // Stays in the model row's conversation unless another id is given; a fresh id makes
            // it a message from a different conversation.
            row["MessageConversationId"] = conversationId ?? (string)like["MessageConversationId"];
            Write(HttpMethod.Post, backend.Url + "/tables/MessageItem", row);
            // Finds the conversation row of the same user and conversation. With a fresh
            // conversation id there is none, and only the message row is posted.
            var conversation = Messages(backend, conversations: true).SingleOrDefault(c => (string)c["UserId"] == (string)like["UserId"] && (string)c["MessageConversationId"] == (string)row["MessageConversationId"]);
            // Updates the conversation's summary and time and raises its unread count by one, e.g.
            // 0 becomes 1.
            if (conversation != null)
                Write(HttpMethod.Patch, backend.Url + "/tables/MessageItem/" + (string)conversation["id"], new JObject
                {
                    ["MessageData"] = text,
                    ["MessageConversationSummary"] = text,
                    ["MessageLastUpdatedUTC"] = row["MessageLastUpdatedUTC"],
                    ["MessageBadgeCountUnread"] = (int)conversation["MessageBadgeCountUnread"] + 1,
                });
        }

        /// <summary>
        /// Sends the row as JSON and fails the test unless the backend answers with a success
        /// status. It runs on a pool thread for the same reason as the backend reads.
        /// </summary>
        internal static void Write(HttpMethod method, string url, JObject row)
        {
            var request = new HttpRequestMessage(method, url) { Content = new StringContent(row.ToString(), System.Text.Encoding.UTF8, "application/json") };
            Assert.True(Task.Run(() => new HttpClient().SendAsync(request)).Result.IsSuccessStatusCode);
        }

        /// <summary>
        /// Looks up a user's backend id by UserName; Single fails if no row or several rows match.
        /// </summary>
        static string Id(Backend backend, string name) => (string)backend.Rows("UserItem").Single(u => (string)u["UserName"] == name)["id"];

        [Fact]
        public void Member_StartsAConversationWithATeamContact_AndSendsAgainInTheSameConversation()
        {
            using var backend = new Backend();
            Team(backend);
            OpenMessages();
            Driver.TapToolbar("Add");
            Phone.On<MessageChatPage>();
            var contacts = ((IEnumerable<object>)Driver.Find<SfAutoComplete>("autoComplete").DataSource).Cast<RecipientInfo>();
            // The chat's contacts are lea's team only: one entry, "lea".
            Assert.Equal(new[] { "lea" }, contacts.Select(c => c.RecipientName));

            // With no recipient picked, Send stores nothing.
            Driver.Type("messageEditor", "Nobody to read this");
            Driver.Tap("sendButton");
            Assert.Empty(Messages(backend));
            // With a recipient but only whitespace as text, nothing is stored either.
            Driver.Pick("autoComplete", 0);
            Driver.Type("messageEditor", " ");
            Driver.Tap("sendButton");
            Assert.Empty(Messages(backend));

            // No names are passed, so the recipient picked above is used.
            Send(backend, "Hello Lea");
            Assert.Equal("max: Hello Lea", Chat());
            Driver.Back();
            Phone.On<MessageConversationPage>();
            Phone.Until(() => Rows("dataGrid").StartsWith("lea | You: Hello Lea"));
            var lea = Id(backend, "lea");
            // Lea's copy is incoming and marked CanSendPush; the first message creates two
            // conversation rows.
            Assert.Single(Messages(backend), m => (string)m["UserId"] == lea && (bool)m["MessageIsIncoming"] && (bool)m["CanSendPush"]);
            Assert.Equal(2, Messages(backend, conversations: true).Length);

            Driver.TapToolbar("Add");
            Phone.On<MessageChatPage>();
            // Starting a new chat with lea again reuses the same conversation: still two
            // conversation rows sharing one conversation id.
            Send(backend, "Second", "lea");
            Assert.Equal(2, Messages(backend, conversations: true).Length);
            Assert.Single(Messages(backend, conversations: true).Select(c => (string)c["MessageConversationId"]).Distinct());
            Driver.Back();
            Phone.On<MessageConversationPage>();
            Phone.Until(() => Rows("dataGrid").StartsWith("lea | You: Second"));

            Driver.Pick("dataGrid", 0);
            Phone.On<MessageChatPage>();
            Driver.Menu("Activities");   // a page opened from the menu over the chat, then back to it
            Phone.On<ActivityPage>();
            Driver.Back();
            Phone.On<MessageChatPage>();
            Send(backend, "Third");
            // The chat reopened after the menu detour still sends, and the new message follows
            // "Second".
            Phone.Until(() => Chat().EndsWith("max: Second\nmax: Third"));
        }

        [Fact]
        public void Messages_OpenTheUpgradePageForAFreeUser_AndListATeamMembersConversations()
        {
            using var backend = new Backend();
            var (max, lea) = Invited(backend);
            Start(backend, max);
            // A free user's menu shows Messages with UPGRADE, and opening it leads to the
            // subscription page.
            Phone.Until(() => Menu().Contains("Messages | UPGRADE"));
            Driver.Menu("Messages");
            Phone.On<UserSubscriptionSelectPage>();

            OpenTeams(0);
            // Accepting the team invitation unlocks messages, whose list starts empty.
            Answer("acceptButton");
            OpenMessages();
            Assert.Equal("", Rows("dataGrid"));
            Driver.TapToolbar("Add");
            Phone.On<MessageChatPage>();
            Send(backend, "Hello Lea", "lea");

            // Lea's phone starts with one unread message, shown as the menu badge.
            StartLeader(backend, lea);
            Phone.Until(() => Menu().Contains("Messages | 1"));
            OpenMessages();
            Assert.StartsWith("max | Hello Lea | ", Rows("dataGrid"));
            // Simulates another message to lea, modelled on her incoming row. Pull-to-refresh then
            // has to bring it into the list.
            Arrives(backend, Messages(backend).Single(m => (bool)m["MessageIsIncoming"]), "Are you there?");
            Driver.Tap("pulltorefresh");
            Phone.Until(() => !Driver.Find<Syncfusion.SfPullToRefresh.XForms.SfPullToRefresh>("pulltorefresh").IsRefreshing);
            Phone.Until(() => Rows("dataGrid").StartsWith("max | Are you there? | "));
        }

        [Fact]
        public void Reading_ShowsAMessageArrivingFromTheOtherPhone_MarksItRead_AndNotifiesOtherConversations()
        {
            using var backend = new Backend();
            var (max, lea) = Team(backend);
            OpenMessages();
            Driver.TapToolbar("Add");
            Phone.On<MessageChatPage>();
            Send(backend, "Hello Lea", "lea");

            StartLeader(backend, lea);
            // Lea's phone shows a notification for max's message.
            Phone.Until(() => Phone.Notified("max: Hello Lea"));
            Phone.Until(() => Menu().Contains("Messages | 1"));
            OpenMessages();
            Driver.Pick("dataGrid", 0);
            Phone.On<MessageChatPage>();
            Phone.Until(() => Chat() == "max: Hello Lea");

            // Lea's incoming copy of "Hello Lea" serves as the model for messages arriving while
            // her chat is open.
            var hello = Messages(backend).Single(m => (bool)m["MessageIsIncoming"]);
            Arrives(backend, hello, "Are you there?");
            // The open chat shows the new message without being refreshed.
            Phone.Until(() => Chat() == "max: Hello Lea\nmax: Are you there?");
            // With the chat open, the message gets a read time later than DateTimeOffset.MinValue.
            Phone.Until(() => Messages(backend).Any(m => (string)m["MessageData"] == "Are you there?" && (System.DateTimeOffset)m["MessageReadDateTimeUTC"] > System.DateTimeOffset.MinValue));
            // Lea's conversation row is back to 0 unread after Arrives had raised it.
            Phone.Until(() => (int)Messages(backend, conversations: true).Single(c => (string)c["UserId"] == Global.CurrentUserId)["MessageBadgeCountUnread"] == 0);

            // A message in another conversation notifies but leaves the open chat unchanged.
            Arrives(backend, hello, "Meanwhile elsewhere", System.Guid.NewGuid().ToString());
            Phone.Until(() => Phone.Notified("max: Meanwhile elsewhere"));
            Assert.Equal("max: Hello Lea\nmax: Are you there?", Chat());
            Driver.Back();
            Phone.On<MessageConversationPage>();
            // Back on the list, the menu shows Messages with no badge.
            Phone.Until(() => Menu().Contains("Messages\n"));
        }

        [Fact]
        public void Requests_AreAttachedByTheSender_AnsweredByTheRecipient_AndEachSideIsNotified()
        {
            using var backend = new Backend();
            var (max, lea) = Team(backend);
            OpenMessages();
            Driver.TapToolbar("Add");
            Phone.On<MessageChatPage>();
            Send(backend, "Please sign the timesheet", "lea");
            // Holding the sent message opens "Select Action"; its second entry makes the message a
            // confirmation request.
            Driver.Hold("listView", 0);
            Assert.Equal("Select Action", Phone.Text("headerText"));
            Driver.Pick("listView", 1);
            var request = "max requested a confirmation: Please sign the timesheet";
            // The request reaches lea as a note, and her incoming row has request type
            // PLEASE_CONFIRM.
            Phone.Until(() => TeamTests.NotesTo(backend, Id(backend, "lea")).Contains(request));
            Assert.Equal(ConstRequestType.PLEASE_CONFIRM, (int)Messages(backend).Single(m => (bool)m["MessageIsIncoming"])["MessageRequestType"]);

            StartLeader(backend, lea);
            var pushSynced = false;   // Lea opens her messages once her phone has synced what the push told of
            // The flag is set by a "sync stopped" action for a chat message; |= keeps it true once
            // set.
            Global.DB.OnSyncAction += (s, e) => pushSynced |= e.action == Database.SyncAction.SyncStoppedMessages && e.messageEventArgs?.IsChatMessage == true;
            Phone.Until(() => Pushes.Contains(request) && pushSynced);
            OpenMessages();
            Driver.Pick("dataGrid", 0);
            Phone.On<MessageChatPage>();
            Phone.Until(() => Chat() == "max: Please sign the timesheet");
            Assert.Equal("Please Confirm", Driver.Rows(Driver.Find<Syncfusion.ListView.XForms.SfListView>("listView")).Cast<MessageItem>().Single().MessageRequestTypeDescription);
            // On the recipient's side the same hold offers responses; the first is "Confirmed".
            Driver.Hold("listView", 0);
            Assert.Equal("Select Response", Phone.Text("headerText"));
            Driver.Pick("listView", 0);
            Phone.Until(() => Phone.Screen().Contains("lea: Confirmed"));
            var response = "lea says \"Confirmed\": Please sign the timesheet";
            Phone.Until(() => TeamTests.NotesTo(backend, Id(backend, "max")).Contains(response));
            // Max's row carries the response text, starting with "lea: Confirmed".
            Assert.StartsWith("lea: Confirmed", (string)Messages(backend).Single(m => (string)m["UserId"] == Id(backend, "max"))["MessageResponseData"]);

            Start(backend, max);
            Phone.Until(() => Pushes.Contains(response));
        }

        [Fact]
        public void Deleting_RemovesAMessageAndThenTheConversation()
        {
            using var backend = new Backend();
            Team(backend);
            OpenMessages();
            Driver.TapToolbar("Add");
            Phone.On<MessageChatPage>();
            // The second Send passes no names and stays in the conversation opened by the first.
            Send(backend, "First", "lea");
            Send(backend, "Second");
            // Swiping the first message and accepting deletes it: the chat keeps only "Second".
            Driver.Swipe("listView", 0);
            Driver.Tap("swipeDelete");
            Driver.Tap("acceptButton");
            Phone.Until(() => Said.Contains("1 Message deleted"));
            Assert.Equal("max: Second", Chat());
            var max = Id(backend, "max");
            // Max's copy of "First" disappears from the rows not flagged deleted.
            Phone.Until(() => !Messages(backend).Any(m => (string)m["UserId"] == max && (string)m["MessageData"] == "First"));

            Driver.Back();
            Phone.On<MessageConversationPage>();
            // Deleting the only conversation empties the list and removes max's conversation row
            // from the backend.
            Driver.TapToolbar("Select Items");
            Driver.Pick("dataGrid", 0);
            Driver.TapToolbar("Delete");
            Driver.Tap("acceptButton");
            Phone.Until(() => Said.Contains("1 Conversation deleted"));
            Assert.Equal("", Rows("dataGrid"));
            Phone.Until(() => !Messages(backend, conversations: true).Any(c => (string)c["UserId"] == max));
        }
    }
}
