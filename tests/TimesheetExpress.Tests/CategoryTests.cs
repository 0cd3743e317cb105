// Activity categories (J27, J28): add, edit and delete them, one by one or many at once, the built-in
// Worked Hours and Break that are never saved, the free version's limit, and sharing categories with team
// members, whose phones get read-only copies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Models;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Headless;
using Xunit;
using static TimesheetExpress.Tests.ActivityTests;

namespace TimesheetExpress.Tests
{
    public class CategoryTests
    {
        static void OpenCategories()
        {
            Driver.Menu("Settings");
            Driver.Pick("dataGrid", Row("dataGrid", "Categories"));
            Phone.On<CategoryListPage>();
        }

        /// <summary>Add › description (and rate) › Save, from the category list or the category select page.</summary>
        static void AddCategory(string description, string rate = null)
        {
            // Goes through the Settings menu to the "Categories" row and waits for the list page,
            // so callers can act on it at once.
            Driver.TapToolbar("Add");
            Phone.On<CategoryItemPage>();
            Driver.Type("CategoryDescriptionUI", description);
            // The rate is typed only when one is given; otherwise the rate field is left as the
            // page shows it.
            if (rate != null)
                Driver.Type("CategoryRateUI", rate);
            // This does not wait for the next page. A blank description keeps the item page open,
            // and a saved one returns to the page it came from. Each caller waits with Phone.On
            // for the page it expects.
            Driver.TapToolbar("Save");
        }

        /// <summary>
        /// Reads the current user's categories from the phone's database and drops the rows with
        /// ids "1" and "2", so counts cover only what the test added. The read runs on a pool
        /// thread and blocks for its result, because the UI loop runs only while the test pumps it.
        /// </summary>
        static List<CategoryItem> Stored() =>
            Task.Run(() => Global.DB.RetrieveCategoryItems(Global.CurrentUserId)).Result.Where(x => x.Id != "1" && x.Id != "2").ToList();

        /// <summary>
        /// Swipes the named row, taps Delete and confirms with OK. It does not wait; callers check
        /// the "N Categories deleted" message themselves.
        /// </summary>
        static void SwipeDelete(string category)
        {
            Driver.Swipe("dataGrid", Row("dataGrid", category));
            Driver.Tap("Delete");
            Driver.Tap("OK");
        }

        [Fact]
        public void Categories_AddEditAndDelete_KeepTheBuiltInOnes_UpToTheFreeLimit()
        {
            using var backend = new Backend();
            StartFree(backend);
            OpenCategories();
            AddCategory("");
            Assert.IsType<CategoryItemPage>(Driver.CurrentPage);   // a blank description is not saved
            Assert.Empty(Stored());
            // Going back leaves the blank item unsaved and returns to the list.
            Driver.Back();
            Phone.On<CategoryListPage>();
            AddCategory("Site visit", "45.5");
            Phone.On<CategoryListPage>();
            // The typed "45.5" is stored as the decimal 45.5.
            Assert.Equal(45.5m, Stored().Single().CategoryRate);

            Driver.Pick("dataGrid", Row("dataGrid", "Site visit"));
            Phone.On<CategoryItemPage>();
            Driver.Type("CategoryIsBillableUI", "true");
            Driver.TapToolbar("Save");
            Phone.On<CategoryListPage>();
            Assert.True(Stored().Single().CategoryIsBillable);

            // Editing the built-in Worked Hours and saving adds no stored row, so Stored still
            // holds only "Site visit".
            Driver.Pick("dataGrid", Row("dataGrid", "Worked Hours"));
            Phone.On<CategoryItemPage>();
            Driver.Type("CategoryRateUI", "12");
            Driver.TapToolbar("Save");
            Phone.On<CategoryListPage>();
            Assert.Single(Stored());

            AddCategory("Travel");
            Phone.On<CategoryListPage>();
            // Deleting the built-in Break is accepted by the dialog, but nothing is removed, as
            // the "0 Categories deleted" message shows.
            SwipeDelete("Break");
            Phone.Until(() => Said.Contains("0 Categories deleted"));
            Driver.TapToolbar("Select Items");
            // Select mode picks three rows, one of them the built-in Worked Hours.
            foreach (var name in new[] { "Site visit", "Travel", "Worked Hours" })
                Driver.Pick("dataGrid", Row("dataGrid", name));
            Driver.TapToolbar("Delete");
            // The confirmation counts all 3 picked rows, but only the 2 added categories are
            // deleted; Worked Hours stays.
            Assert.Equal("Are you sure you wish to delete 3 items?", Phone.Text("messageText"));
            Driver.Tap("OK");
            Phone.Until(() => Said.Contains("2 Categories deleted"));
            Assert.Empty(Stored());
            // Skip(1) drops the first line of the printed grid, and each remaining row keeps its
            // first " | " column. Only the two built-ins remain: Break, then Worked Hours.
            Assert.Equal("Break\nWorked Hours", string.Join("\n", Rows("dataGrid").Split('\n').Skip(1).Select(r => r.Split(" | ")[0])));

            // Adds nine categories, each returning to the list, to reach the free-version limit
            // checked below.
            for (int i = 1; i <= 9; i++)
            {
                AddCategory("Job " + i);
                Phone.On<CategoryListPage>();
            }
            // Clearing the recorded messages means the wait below can match only what this Add
            // says.
            Said.Clear();
            Driver.TapToolbar("Add");
            Phone.Until(() => Said.Contains("Max. 10 categories available in free version"));
            // The refused Add keeps the list page and stores nothing: the count stays at 9.
            Assert.IsType<CategoryListPage>(Driver.CurrentPage);
            Assert.Equal(9, Stored().Count);
        }

        [Fact]
        public void ActivityOfADeletedCategory_CannotBeRestarted()
        {
            using var backend = new Backend();
            StartFree(backend);
            // Start opens the category select page, where AddCategory also works.
            Driver.Tap("Start");
            Phone.On<CategorySelectPage>();
            AddCategory("Site visit");
            Phone.On<CategorySelectPage>();
            // Picking the new category starts an activity for it and moves to the activities page.
            Driver.Pick("dataGrid", Row("dataGrid", "Site visit"));
            Phone.On<ActivityPage>();
            // Picks the activity's row and confirms with OK; the prompt that follows is answered
            // "Later".
            Driver.Pick("dataGrid", Row("dataGrid", "Site visit"));
            Driver.Tap("OK");
            Driver.Answer("Later");

            OpenCategories();
            // The category is deleted while an activity that used it is still listed.
            SwipeDelete("Site visit");
            Driver.Menu("Activities");
            Phone.On<ActivityPage>();
            Driver.Pick("dataGrid", Row("dataGrid", "Site visit"));
            Driver.Tap("OK");
            // Trying to restart that activity is refused with a message.
            Phone.Until(() => Said.Contains("Can't restart a deleted category"));
            // Exactly one TimesheetItem row is left, so the refused restart added no activity.
            Assert.Single(Driver.Rows(Driver.Find<Syncfusion.SfDataGrid.XForms.SfDataGrid>("dataGrid")), r => r is TimesheetItem);
        }

        [Fact]
        public void SharedCategories_ReachTheMembersPhoneReadOnly_UntilUnshared_AndTheTeamShowsOnTheMap()
        {
            using var backend = new Backend();
            // Invited gives the device folders of max and lea, with max invited to lea's team.
            var (max, lea) = TeamTests.Invited(backend);
            Said.Clear();
            TeamTests.Start(backend, max);
            // Waits for the invitation push before opening the first team and accepting it.
            Phone.Until(() => TeamTests.Pushes.Contains("You have been invited to join \"Crew\""));
            TeamTests.OpenTeams(0);
            TeamTests.Answer("acceptButton");
            // Max's phone restarts with a GPS track and starts "Worked Hours", so his position and
            // activity reach the backend.
            Phone.Start(backend, max, gpsTrack: Track(300));
            StartActivity("Worked Hours");
            // the phone pushes its user row in the background: lea's phone starts once the backend has it
            Phone.Until(() => (string)backend.Rows("UserItem").Single(u => (string)u["UserEmail"] == "max@example.com")["LastActivityDescription"] == "Worked Hours");

            // Lea's phone starts with a store that already owns the yearly 4-user subscription.
            Phone.Start(backend, lea, gpsTrack: Track(1), store: new PaidBilling(PaidBilling.Yearly4Users));
            TeamTests.OpenTeams(1);
            TeamTests.AddTeam("Night shift");   // a second team, lea alone
            Driver.Menu("Activities");
            // Waits until the activity page's start button is enabled before opening the map.
            Phone.Until(() => Driver.Find<Button>("startButton").IsEnabled);
            Driver.Tap("Map");
            Driver.Wait(TimeSpan.FromSeconds(1));
            Driver.Tap("Find team");
            // Turning "Find team" on places pins, one of them showing max's started activity.
            Phone.Until(() => Driver.Find<Map>("map").Pins.Count == 3);
            Assert.Contains("pin Started \"Worked Hours\" < 1 min ago at -33.86", Phone.Screen());
            Driver.Tap("Find team");   // off: the pins of both teams go
            Phone.Until(() => !Phone.Screen().Contains("pin Started"));

            OpenCategories();
            // Lea creates "Site visit" with a rate, then picks it and shares it with max, the only
            // member the share page lists.
            AddCategory("Site visit", "45.5");
            Phone.On<CategoryListPage>();
            Driver.TapToolbar("Select Items");
            Driver.Pick("dataGrid", Row("dataGrid", "Site visit"));
            Driver.TapToolbar("Share");
            Phone.On<CategorySharePage>();
            Phone.Until(() => Rows("dataGrid") == "max | max@example.com");
            Driver.TapToolbar("Share");
            Phone.Until(() => Said.Contains("1 Category shared"));
            // The backend now holds the source row, with no CategorySourceId, and one copy whose
            // CategorySourceId is the source's id. The copy belongs to another user and carries
            // the same rate.
            var source = backend.Rows("CategoryItem").Single(r => (string)r["CategorySourceId"] == null);
            var copy = backend.Rows("CategoryItem").Single(r => (string)r["CategorySourceId"] == (string)source["id"]);
            Assert.NotEqual((string)source["UserId"], (string)copy["UserId"]);
            Assert.Equal(45.5m, (decimal)copy["CategoryRate"]);

            TeamTests.Start(backend, max);
            Phone.Until(() => TeamTests.Pushes.Contains("lea has shared 1 category with you"));
            OpenCategories();
            // Row gives a negative index for a missing row, so waiting for a positive one waits
            // for the synced copy to appear.
            Phone.Until(() => Row("dataGrid", "Site visit") > 0);
            Driver.Pick("dataGrid", Row("dataGrid", "Site visit"));
            Phone.On<CategoryItemPage>();
            // On the copy, the toolbar prints Save in parentheses instead of as a plain item.
            Assert.Contains("toolbar: (Save)", Phone.Screen());
            Driver.Back();
            Phone.On<CategoryListPage>();
            // Max's delete of the shared copy removes nothing: "0 Categories deleted".
            SwipeDelete("Site visit");
            Phone.Until(() => Said.Contains("0 Categories deleted"));

            // Lea's phone returns without a GPS track to undo the share.
            Phone.Start(backend, lea, store: new PaidBilling(PaidBilling.Yearly4Users));
            OpenCategories();
            Driver.TapToolbar("Select Items");
            Driver.Pick("dataGrid", Row("dataGrid", "Site visit"));
            Driver.TapToolbar("Unshare");
            Phone.On<CategorySharePage>();
            Phone.Until(() => Rows("dataGrid") == "max | max@example.com");
            Driver.TapToolbar("Unshare");
            Phone.Until(() => Said.Contains("1 Category unshared"));
            // Unsharing sets the backend's deleted flag on the copy's row.
            Assert.True((bool)backend.Rows("CategoryItem").Single(r => (string)r["id"] == (string)copy["id"])["deleted"]);
            Phone.On<CategoryListPage>();
            // Select All and Unshare again: the only share was already removed.
            Driver.TapToolbar("Select All");
            Driver.TapToolbar("Unshare");
            Phone.On<CategorySharePage>();
            Phone.Until(() => Rows("dataGrid") == "max | max@example.com");
            Driver.TapToolbar("Unshare");   // nothing left to unshare: the page is not kept busy
            Phone.On<CategorySharePage>();

            TeamTests.Start(backend, max);
            Phone.Until(() => TeamTests.Pushes.Contains("lea has unshared 1 category with you"));
            OpenCategories();
            // After the unshare push, max's list no longer has "Site visit": Row goes negative.
            Phone.Until(() => Row("dataGrid", "Site visit") < 0);
        }
    }
}
