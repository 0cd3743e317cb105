// Teams across two phones on one backend (J29-J32): a leader creates, renames and deletes teams, invites
// members by e-mail and removes them; the invitee sees the invitation on her own phone and accepts or
// declines it; the leader activates the teams for the members. Pushes reach a phone when it runs.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Plugin.InAppBilling;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace TimesheetExpress.Tests
{
    public class TeamTests
    {
        /// <summary>Slide-up messages and popups in the order they were shown (they close by themselves).</summary>
        internal static readonly List<string> Said = new List<string>();

        /// <summary>Pushes the running phone received from the backend.</summary>
        internal static readonly List<string> Pushes = new List<string>();

        /// <summary>
        /// Appends each popup's labelMessage text, or the popup page's type name when it has none,
        /// so popups without a message are recorded too.
        /// </summary>
        static TeamTests()
        {
            PopupNavigation.Instance.Pushing += (s, e) => Said.Add(e.Page.FindByName<Label>("labelMessage")?.Text ?? e.Page.GetType().Name);
        }

        /// <summary>Starts a phone and listens to the pushes it gets.</summary>
        internal static void Start(Backend backend, string device, IInAppBilling store = null)
        {
            // Both lists are emptied first, so the checks see only this phone's messages and
            // pushes.
            Said.Clear();
            Pushes.Clear();
            Phone.Start(backend, device, store: store);
            var messages = DependencyService.Get<IMessageManager>();
            // Removing before adding keeps a single OnPush subscription if a later start returns
            // the same manager; removing a handler that is not attached does nothing.
            messages.OnMessageReceived -= OnPush;
            messages.OnMessageReceived += OnPush;
        }

        static void OnPush(object sender, MessageEventArgs e) => Pushes.Add(e.messageData);

        /// <summary>A new phone whose user registers with e-mail and password; with a store that sells, she may subscribe.</summary>
        internal static string Register(Backend backend, string name, IInAppBilling store = null)
        {
            // Each user gets a device folder named after the user, returned so the test can start
            // that phone again; the e-mail is built from the name.
            var device = Phone.NewFolder(name);
            Start(backend, device, store);
            Driver.Tap("lblRegister");
            Phone.On<UserRegistrationPage>();
            Driver.Type("UserEmail", name + "@example.com");
            Driver.Type("NewPassword", "Secret123!");
            Driver.Type("ConfirmNewPassword", "Secret123!");
            Driver.Type("UserFirstName", name);
            Driver.Type("UserLastName", "Test");
            Driver.Type("UserName", name);
            Driver.Tap("SIGN UP");
            Phone.On<ActivityPage>();
            return device;
        }

        /// <summary>Buys the annual 4-user licence on the upgrade page.</summary>
        internal static void Subscribe()
        {
            Driver.TapToolbar("Upgrade");
            Phone.On<UserSubscriptionSelectPage>();
            // Segment 1 is the yearly plan and 4 is the user count. The wait of up to 30 seconds
            // needs both the subscription and the completion message.
            Driver.Pick("segmentControl", 1);
            Driver.Type("numericUpDown", "4");
            Driver.Tap("subscribeButton");
            Phone.Until(() => Global.HasSubscription && Said.Contains("Upgrade completed"), 30000);
            Driver.Settle();
        }

        /// <summary>The leader's phone again, the store holding her licence.</summary>
        internal static void StartLeader(Backend backend, string device) => Start(backend, device, new PaidBilling(PaidBilling.Yearly4Users));

        /// <summary>Taps the first row showing the text, once the list has it.</summary>
        static void PickRow(string grid, string text)
        {
            // Finds the grid again on every call, so a list rebuilt while waiting is still read.
            // The first row containing the text is picked, and an empty text matches the first
            // row.
            int Row() => Driver.Rows(Driver.Find<SfDataGrid>(grid)).FindIndex(r => Driver.RowText(Driver.Find<SfDataGrid>(grid), r).Contains(text));
            Phone.Until(() => Row() >= 0);
            Driver.Pick(grid, Row());
        }

        /// <summary>A grid's rows as the screen shows them, badges trimmed.</summary>
        static string Rows(SfDataGrid g) => string.Join("\n", Driver.Rows(g).Select(r => Driver.RowText(g, r).Replace("  ", " ").Trim()));

        internal static string Rows(string grid) => Rows(Driver.Find<SfDataGrid>(grid));

        /// <summary>
        /// Flyout rows as text: "Settings | 1" when Settings carries a badge of one, or "Settings"
        /// followed directly by a newline when it has none.
        /// </summary>
        internal static string Menu() => Rows(FlyoutMenu);

        /// <summary>The team lists have no columns of their own (the screen shows a member count): name and my status.</summary>
        static string Teams(string grid) => string.Join("\n", Driver.Rows(Driver.Find<SfDataGrid>(grid)).Cast<TeamItem>().Select(t => t.TeamName + " | " + t.UserMembershipStatusDescription));

        /// <summary>
        /// The main page must be a FlyoutPage; the menu is the first data grid in its flyout's
        /// tree.
        /// </summary>
        internal static SfDataGrid FlyoutMenu => Driver.Tree(((FlyoutPage)Application.Current.MainPage).Flyout).OfType<SfDataGrid>().First();

        /// <summary>Settings › Teams, on tab 0 (my memberships) or 1 (the teams I lead).</summary>
        internal static void OpenTeams(int tab)
        {
            // Waits until the menu lists Settings before tapping it.
            Phone.Until(() => Menu().Contains("Settings"));
            Driver.Menu("Settings");
            PickRow("dataGrid", "Teams");
            Phone.On<TeamListPage>();
            Driver.Pick("tabView", tab);
        }

        /// <summary>Adds a team named as given; the phone is left on the team list.</summary>
        internal static void AddTeam(string name)
        {
            Driver.TapToolbar("Add Team");
            Phone.On<TeamItemPage>();
            Driver.Type("TeamName", name);
            Driver.TapToolbar("Save");
            Phone.On<TeamListPage>();
        }

        static void Invite(string email)
        {
            Driver.TapToolbar("Add Member");
            Phone.On<TeamMemberInvitationPage>();
            Send(email);
        }

        /// <summary>Sends an invitation and waits for the page's answer to come and go.</summary>
        static void Send(string email)
        {
            // Only messages shown after the tap count, and the progress message is ignored, so the
            // wait ends on the page's answer with no popup left.
            var said = Said.Count;
            Driver.Type("userEmail", email);
            Driver.Tap("sendInvitationButton");
            Phone.Until(() => Said.Skip(said).Any(x => x != "Inviting user...") && Driver.TopPopup == null);
            Driver.Settle();
        }

        /// <summary>Max registered free; Lea subscribed, leads "Crew" and has invited Max.</summary>
        internal static (string max, string lea) Invited(Backend backend)
        {
            // The invitee registers first, on a store that does not sell. The leader registers
            // with a paying store, subscribes, creates the team, opens its members tab and invites
            // the invitee by e-mail.
            var max = Register(backend, "max");
            var lea = Register(backend, "lea", new PaidBilling());
            Subscribe();
            OpenTeams(1);
            AddTeam("Crew");
            // An empty text picks the first row, here the only team.
            PickRow("teamsDataGrid", "");
            Phone.On<TeamItemPage>();
            Driver.Pick("tabView", 1);
            Invite("max@example.com");
            Phone.On<TeamItemPage>();
            return (max, lea);
        }

        /// <summary>On the member's phone: answers the invitation with the popup's button.</summary>
        internal static void Answer(string button)
        {
            // Waits for the membership list, opens its first row and checks that the invitation
            // popup is shown, then waits for the message matching the button.
            Phone.Until(() => Driver.Rows(Driver.Find<SfDataGrid>("teamMembershipDataGrid")).Count > 0);
            Driver.Pick("teamMembershipDataGrid", 0);
            Assert.Equal("Team Invitation", Phone.Text("headerText"));
            Driver.Tap(button);
            Phone.Until(() => Said.Contains(button == "acceptButton" ? "Invitation accepted" : "Invitation declined"));
        }

        /// <summary>
        /// Membership status of the one undeleted row with that member name. Deleted rows stay in
        /// the table with the flag set, so they are skipped; Single fails on none or several.
        /// </summary>
        static int Status(Backend backend, string name) =>
            (int)backend.Rows("TeamMemberItem").Single(r => (string)r["MemberName"] == name && !(bool)r["deleted"])["MemberStatus"];

        /// <summary>
        /// Texts of every notification addressed to that user id.
        /// </summary>
        internal static IEnumerable<string> NotesTo(Backend backend, string userId) =>
            backend.Rows("NotificationItem").Where(r => (string)r["UserId"] == userId).Select(r => (string)r["NotificationText"]);

        [Fact]
        public void Leader_CreatesRenamesAndDeletesTeams_AfterUpgrading()
        {
            using var backend = new Backend();
            Register(backend, "lea", new PaidBilling());
            OpenTeams(1);
            Driver.TapToolbar("Add Team");
            // Without a subscription, adding a team is refused with an upgrade message and the
            // team list stays open.
            Phone.Until(() => Said.Contains("Upgrade to add teams"));
            Assert.IsType<TeamListPage>(Driver.CurrentPage);

            Driver.Back();
            Subscribe();
            OpenTeams(1);
            Driver.TapToolbar("Add Team");
            Phone.On<TeamItemPage>();
            // A new team is named after the leader by default.
            Assert.Equal("Team lea", Phone.Text("TeamName"));
            Driver.TapToolbar("Save");
            Phone.On<TeamListPage>();
            AddTeam("Night shift");
            var teams = backend.Rows("TeamItem");
            Assert.Equal(new[] { "Night shift", "Team lea" }, teams.Select(t => (string)t["TeamName"]).OrderBy(n => n));
            // The leader is recorded as a leader member of each of the two teams.
            Assert.Equal(2, backend.Rows("TeamMemberItem").Count(r => (bool)r["MemberIsLeader"] && (string)r["MemberId"] == Global.CurrentUserId));

            PickRow("teamsDataGrid", "");
            Phone.On<TeamItemPage>();
            // Keeps the picked team's name as the backend holds it, to show the rename replaced
            // that name instead of adding a team.
            var renamed = (string)backend.Rows("TeamItem").Single(t => (string)t["id"] == ViewModels.ViewModelLocator.TeamListViewModel.CurrentTeam.Id)["TeamName"];
            Driver.Type("TeamName", "Day shift");
            Driver.TapToolbar("Save");
            Phone.On<TeamListPage>();
            Assert.Contains(backend.Rows("TeamItem"), t => (string)t["TeamName"] == "Day shift");
            Assert.DoesNotContain(backend.Rows("TeamItem"), t => (string)t["TeamName"] == renamed);

            PickRow("teamsDataGrid", "");
            Phone.On<TeamItemPage>();
            // After the delete, one undeleted team and one undeleted membership are left, and the
            // grid shows one row.
            Driver.TapToolbar("Delete Team");
            Driver.Tap("acceptButton");
            Phone.On<TeamListPage>();
            Phone.Until(() => Said.Contains("1 Item deleted"));
            Assert.Single(backend.Rows("TeamItem"), t => !(bool)t["deleted"]);
            Assert.Single(backend.Rows("TeamMemberItem"), r => !(bool)r["deleted"]);
            Assert.Single(Driver.Rows(Driver.Find<SfDataGrid>("teamsDataGrid")));
        }

        [Fact]
        public void Leader_InvitesByEmail_RefusingSelfMembersUnknownAndMissingLicences_AndRemovesAMember()
        {
            using var backend = new Backend();
            var max = Register(backend, "max");
            Register(backend, "lea", new PaidBilling());
            Subscribe();
            OpenTeams(1);
            AddTeam("Crew");
            PickRow("teamsDataGrid", "");
            Phone.On<TeamItemPage>();
            Driver.Pick("tabView", 1);
            // The sends below each produce one answer, in order: empty address, own address,
            // unknown address, a licence count of 1, then 4, which succeeds, then a second
            // invitation to the same user.
            Invite("");
            Driver.Menu("Activities");   // a page opened from the menu over this one, then back to it
            Phone.On<ActivityPage>();
            Driver.Back();
            Phone.On<TeamMemberInvitationPage>();
            Send("lea@example.com");
            Send("nobody@example.com");
            // The count is changed on the in-memory user for this one send only, then raised
            // again.
            Global.CurrentUser.UserSubscriptionLicenseCount = 1;   // a licence for Lea alone
            Send("max@example.com");
            Global.CurrentUser.UserSubscriptionLicenseCount = 4;
            Send("max@example.com");
            Phone.On<TeamItemPage>();
            Invite("max@example.com");
            // Said also holds other popups, so only messages with these openings are compared.
            Assert.Equal(new[] { "Enter valid email address", "Cannot invite yourself", "User not found", "Cannot invite member, more licenses required", "Member invitation sent", "User already invited" },
                Said.Where(x => x.StartsWith("Enter") || x.StartsWith("Cannot") || x.StartsWith("User") || x.StartsWith("Member")));
            Driver.Back();
            Phone.On<TeamItemPage>();
            // The member list shows the leader, and the invitee as invited.
            Phone.Until(() => Rows("teamMemberDataGrid") == "lea | lea@example.com | Leader\nmax | max@example.com | Invited");
            var maxId = (string)backend.Rows("UserItem").Single(u => (string)u["UserEmail"] == "max@example.com")["id"];
            Assert.Equal((int)MemberStatus.Invited, Status(backend, "max"));
            Assert.Contains("You have been invited to join \"Crew\"", NotesTo(backend, maxId));

            Driver.TapToolbar("Select Items");
            // Row 1 is the invitee's membership; removing it sends the invitee a notification.
            Driver.Pick("teamMemberDataGrid", 1);
            Driver.TapToolbar("Delete");
            Driver.Tap("acceptButton");
            Phone.Until(() => Said.Contains("1 Item deleted"));
            Assert.Equal("lea | lea@example.com | Leader", Rows("teamMemberDataGrid"));
            Assert.Single(backend.Rows("TeamMemberItem"), r => !(bool)r["deleted"]);
            Assert.Contains("You have been removed from \"Crew\"", NotesTo(backend, maxId));

            // The invitee's phone, started afterwards, receives both pushes in the order they were
            // sent.
            Start(backend, max);
            Phone.Until(() => Pushes.Count == 2);
            Assert.Equal(new[] { "You have been invited to join \"Crew\"", "You have been removed from \"Crew\"" }, Pushes);
        }

        [Fact]
        public void Invitee_SeesTheInvitationWithTheSettingsBadge_DeclinesThenAccepts_AndTheLeaderIsNotified()
        {
            using var backend = new Backend();
            var (max, lea) = Invited(backend);

            Start(backend, max);
            // The invitation arrives as a push and as a badge of one on Settings and on its Teams
            // row.
            Phone.Until(() => Pushes.Contains("You have been invited to join \"Crew\""));
            Phone.Until(() => Menu().Contains("Settings | 1"));
            Driver.Menu("Settings");
            Assert.Contains("Teams | 1", Rows("dataGrid"));
            PickRow("dataGrid", "Teams");
            Phone.On<TeamListPage>();
            Phone.Until(() => Teams("teamMembershipDataGrid") == "Crew | Invited");
            // Declining and then accepting the same invitation moves the backend status from
            // declined to member.
            Answer("declineButton");
            Assert.Equal((int)MemberStatus.Declined, Status(backend, "max"));
            Answer("acceptButton");
            Assert.Equal((int)MemberStatus.Member, Status(backend, "max"));
            Assert.Equal("Crew | Member", Teams("teamMembershipDataGrid"));
            // Once the invitation is answered, the Settings badge is gone.
            Phone.Until(() => Menu().Contains("Settings\n"));
            Phone.Until(() => Global.HasSubscription);   // Lea's licence now covers Max

            StartLeader(backend, lea);
            // The leader's phone gets one push per answer, in the order they were given.
            Phone.Until(() => Pushes.Count == 2);
            Assert.Equal(new[] { "max has left \"Crew\"", "max has joined \"Crew\"" }, Pushes);
            OpenTeams(1);
            PickRow("teamsDataGrid", "");
            Phone.On<TeamItemPage>();
            Driver.Pick("tabView", 1);
            Assert.Equal("lea | lea@example.com | Leader\nmax | max@example.com | Member", Rows("teamMemberDataGrid"));

            // A team push while she adds a new team: its sync reloads the stored teams, which don't hold the unsaved one.
            Driver.Back();
            Phone.On<TeamListPage>();
            Driver.TapToolbar("Add Team");
            Phone.On<TeamItemPage>();
            Driver.Type("TeamName", "Night shift");
            var synced = false;
            // Set only when the database reports the SyncStoppedTeams action for a team message.
            Global.DB.OnSyncAction += (s, e) => synced |= e.action == Database.SyncAction.SyncStoppedTeams && e.messageEventArgs?.IsTeamMessage == true;
            // A notification for the leader with push allowed starts that team sync while the new
            // team is still unsaved.
            MessageTests.Write(HttpMethod.Post, backend.Url + "/tables/NotificationItem", new JObject { ["UserId"] = Global.CurrentUserId, ["NotificationSentByUserName"] = "max", ["NotificationText"] = "max has left \"Crew\"", ["CanSendPush"] = true });
            Phone.Until(() => synced);
            Driver.Settle();
            Driver.TapToolbar("Save");
            Phone.On<TeamListPage>();
            // Saving afterwards still stores the typed team on the backend.
            Assert.Contains(backend.Rows("TeamItem"), t => (string)t["TeamName"] == "Night shift");
        }

        [Fact]
        public void Leader_ActivatesTeams_AndTheMemberIsCoveredByTheLeadersSubscription()
        {
            using var backend = new Backend();
            var (max, lea) = Invited(backend);
            Start(backend, max);
            OpenTeams(0);
            // The invitee accepts before the leader activates the teams.
            Answer("acceptButton");

            StartLeader(backend, lea);
            OpenTeams(1);
            Driver.TapToolbar("Activate Teams");
            // Activation marks the team active, copies the leader's expiry onto it and notifies
            // the member.
            Phone.Until(() => Said.Contains("Teams activated"), 30000);
            var team = backend.Rows("TeamItem").Single();
            var leader = backend.Rows("UserItem").Single(u => (string)u["UserEmail"] == "lea@example.com");
            Assert.True((bool)team["TeamSubscriptionIsActive"]);
            Assert.Equal((string)leader["UserSubscriptionExpires"], (string)team["TeamSubscriptionExpires"]);
            var maxId = (string)backend.Rows("UserItem").Single(u => (string)u["UserEmail"] == "max@example.com")["id"];
            Assert.Contains("One or more teams have been activated by team leader", NotesTo(backend, maxId));

            // On the member's phone the push arrives and the leader's licence turns on the
            // subscription and the team flag; the Messages entry then shows without a badge.
            Start(backend, max);
            Phone.Until(() => Pushes.Contains("One or more teams have been activated by team leader"));
            Phone.Until(() => Global.HasSubscription && Global.CurrentUser.UserSubscriptionTeamIsActive);
            Phone.Until(() => Menu().Contains("Messages\n"));
        }
    }
}
