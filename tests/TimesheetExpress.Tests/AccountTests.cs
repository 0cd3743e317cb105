// Account jobs (J02-J08): register, log in on a second phone, "get started", reset a forgotten
// password, log out, delete the account, and edit the profile, password and photo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Services;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace TimesheetExpress.Tests
{
    /// <summary>
    /// Each test drives the headless app against its own Backend and finds controls by their names
    /// and button captions. Said is static and shared across tests, so the constructor empties it
    /// before each test.
    /// </summary>
    public class AccountTests
    {
        // Slide-up messages close quickly in tests: keep what they said.
        static readonly List<string> Said = new List<string>();

        /// <summary>
        /// A static constructor runs once per class, so the Pushing handler is attached only once,
        /// however many tests run.
        /// </summary>
        static AccountTests()
        {
            // The text is read at the moment the popup is pushed. An assertion made later still
            // finds the message even if the popup has already closed itself.
            PopupNavigation.Instance.Pushing += (s, e) => Said.Add(e.Page.FindByName<Label>("labelMessage")?.Text);
        }

        public AccountTests()
        {
            // xUnit creates a new instance for each test, so this clears messages left by an
            // earlier test before they can satisfy SaidNow.
            Said.Clear();
        }

        /// <summary>
        /// Matches by prefix against every message shown so far, not only the latest. For example,
        /// "Account deleted" is found even if more text follows it.
        /// </summary>
        static bool SaidNow(string text) => Said.Any(x => x != null && x.StartsWith(text));

        /// <summary>
        /// The last name is always "Lee", and the user name repeats whatever is passed as the first
        /// name.
        /// </summary>
        static void Fill(string email, string password, string confirm, string name)
        {
            Driver.Type("UserEmail", email);
            Driver.Type("NewPassword", password);
            Driver.Type("ConfirmNewPassword", confirm);
            Driver.Type("UserFirstName", name);
            Driver.Type("UserLastName", "Lee");
            Driver.Type("UserName", name);
        }

        /// <summary>Starts free on a new phone and registers that device user with e-mail and password.</summary>
        static string StartAndRegister(Backend backend, string email, string password, string device = null, PaidBilling store = null)
        {
            // Without a folder argument, a fresh device folder is made. Passing an earlier folder
            // restarts that same phone with its saved data.
            device ??= Phone.NewFolder("device");
            Phone.Start(backend, device, store: store);
            // GET STARTED creates the phone's own user, and registering then upgrades that same
            // user instead of adding one.
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            Driver.Menu("Register");
            Phone.On<UserRegistrationPage>();
            Fill(email, password, password, email.Split('@')[0]);
            Driver.Tap("SIGN UP");
            // Landing on ActivityPage again shows the form was accepted. The returned folder lets
            // a test restart this same phone.
            Phone.On<ActivityPage>();
            return device;
        }

        /// <summary>
        /// These field names are lower-camel ("userEmail"), unlike the registration form's
        /// "UserEmail".
        /// </summary>
        static void LogIn(string email, string password)
        {
            Driver.Type("userEmail", email);
            Driver.Type("userPassword", password);
            Driver.Tap("LOG IN");
        }

        /// <summary>
        /// row is an index into the settings grid: 1 opens categories, 4 the profile, and 8 asks to
        /// log out, as the tests below use them. Any open popup is waited out before the menu is
        /// used.
        /// </summary>
        static void Settings(int row)
        {
            Phone.Until(() => Driver.TopPopup == null);
            Driver.Menu("Settings");
            Phone.On<SettingsListPage>();
            Driver.Pick("dataGrid", row);
        }

        static void OpenDeleteAccount()
        {
            // The delete button sits on the profile's second tab, index 1.
            Settings(4);
            Phone.On<UserProfilePage>();
            Driver.Pick("tabView", 1);
            Driver.Tap("DELETE ACCOUNT");
            Phone.On<UserDeleteAccountPage>();
        }

        /// <summary>
        /// confirm is the account password for a registered user, or the word DELETE for the
        /// phone's own user.
        /// </summary>
        static void DeleteAccount(string confirm, string answer)
        {
            Driver.Type("userConfirmOrPassword", confirm);
            Driver.Tap("DELETE ACCOUNT");
            // Waits first for the expected reply, then for its popup to close, so the next typing
            // reaches the page and not the popup.
            Phone.Until(() => SaidNow(answer));
            Phone.Until(() => Driver.TopPopup == null);
        }

        /// <summary>
        /// Returns null when no row has exactly this e-mail, and throws if more than one does.
        /// </summary>
        static JObject User(Backend backend, string email) =>
            backend.Rows("UserItem").OfType<JObject>().SingleOrDefault(u => (string)u["UserEmail"] == email);

        /// <summary>
        /// The first SIGN UP must flag both fields at once. The second must reuse the device user's
        /// row instead of creating another.
        /// </summary>
        [Fact]
        public void Register_UpgradesTheDeviceUser_AfterTheFormRefusedABadEmailAndMismatchedPasswords()
        {
            using var backend = new Backend();
            Phone.Start(backend);
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            // Captured before registering, so the assertions below can show registration changed
            // this user rather than adding one.
            var deviceUserId = Global.CurrentUserId;

            Driver.Menu("Register");
            Phone.On<UserRegistrationPage>();
            Fill("ann.example.com", "secret123", "secret124", "Ann");
            Driver.Tap("SIGN UP");
            Assert.Equal("Email address is invalid", Phone.Text("UserEmailError"));
            Assert.Equal("Passwords must match", Phone.Text("ConfirmNewPasswordError"));

            Driver.Type("UserEmail", "ann@example.com");
            Driver.Type("ConfirmNewPassword", "secret123");
            Driver.Tap("SIGN UP");
            Phone.On<ActivityPage>();
            Assert.True(SaidNow("Account created"));

            // Single throws unless the backend holds exactly one user row.
            var row = backend.Rows("UserItem").OfType<JObject>().Single();
            Assert.Equal(deviceUserId, (string)row["id"]);
            Assert.Equal("ann@example.com", (string)row["UserEmail"]);
            Assert.Equal(2, (int)row["UserSubscriptionType"]);
            // Only the SHA-512 hash is stored, so the test hashes the same plain text to compare.
            Assert.Equal(Crypto.HashSHA512("secret123"), (string)row["UserPassword"]);
        }

        [Fact]
        public void LogIn_OnASecondPhone_RefusesAWrongPassword_AndRestoresTheSubscribersData()
        {
            using var backend = new Backend();
            // The first phone registers, then restarts with a paid yearly store so the account
            // gains a subscription.
            var a = StartAndRegister(backend, "ann@example.com", "secret123");
            Phone.Start(backend, a, store: new PaidBilling(PaidBilling.Yearly4Users));
            // The subscription shows up asynchronously, so the wait is given the longer limit of
            // 30000.
            Phone.Until(() => Global.HasSubscription, 30000);
            var annId = Global.CurrentUserId;
            Settings(1);
            Phone.On<CategoryListPage>();
            Driver.TapToolbar("Add");
            Phone.On<CategoryItemPage>();
            Driver.Type("CategoryDescriptionUI", "Site visit");
            Driver.TapToolbar("Save");
            // Waits until the category reaches the backend, because the second phone can only
            // restore what was synced.
            Phone.Until(() => backend.Rows("CategoryItem").Any(c => (string)c["CategoryDescription"] == "Site visit"));

            // Passing no folder starts a different phone.
            Phone.Start(backend, store: new PaidBilling(PaidBilling.Yearly4Users));
            Driver.Tap("lblRegister");
            Phone.On<UserRegistrationPage>();
            // The registered e-mail with different letter case must still count as taken, so the
            // check ignores case.
            Fill("ANN@example.com", "other1234", "other1234", "Impostor");
            Driver.Tap("SIGN UP");
            Phone.Until(() => SaidNow("User email already exists"));
            Phone.Until(() => Driver.TopPopup == null);
            Driver.Tap("LOG IN");
            Phone.On<UserLoginPage>();

            // This password is the real one with its last character dropped.
            LogIn("ann@example.com", "secret12");
            Phone.Until(() => SaidNow("Log in failed"));
            // A failed log in must leave the login page in place.
            Assert.IsType<UserLoginPage>(Driver.CurrentPage);
            Phone.Until(() => Driver.TopPopup == null);

            LogIn("ann@example.com", "secret123");
            // The same user id, the subscription and the synced category all have to come back on
            // this phone.
            Phone.On<ActivityPage>(30000);
            Assert.Equal(annId, Global.CurrentUserId);
            Assert.True(Global.HasSubscription);
            Settings(1);
            Phone.On<CategoryListPage>();
            // The screen text is polled because the list fills only after syncing.
            Phone.Until(() => Phone.Screen().Contains("Site visit"));
        }

        [Fact]
        public void GetStarted_AfterDeletingTheAccountLoggedInHere_RevertsToThePhonesOwnUser()
        {
            using var backend = new Backend();
            // The account is first registered on a different phone.
            StartAndRegister(backend, "carl@example.com", "carlpass1");
            var phone = Phone.NewFolder("device");
            Phone.Start(backend, phone);
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            // This is the phone's own user, made by GET STARTED, which the app must fall back to
            // later.
            var deviceUserId = Global.CurrentUserId;
            Driver.Menu("Register");
            Phone.On<UserRegistrationPage>();
            Driver.Tap("LOG IN");
            Phone.On<UserLoginPage>();
            LogIn("carl@example.com", "carlpass1");
            Phone.On<ActivityPage>();

            Phone.Start(backend, phone);   // a later start: the phone's copy of carl is older than the cloud's
            OpenDeleteAccount();
            // A wrong password is refused and leaves the account in place; only the right one
            // deletes it.
            DeleteAccount("carlpass2", "Enter correct password");
            DeleteAccount("carlpass1", "Account deleted");
            Phone.On<AppLaunchPage>();
            // Deletion sets the row's deleted flag; the row stays, since User still finds it.
            Assert.True((bool)User(backend, "carl@example.com")["deleted"]);

            Driver.Tap("LOG IN");
            Phone.On<UserLoginPage>();
            // With the logged-in account gone, GET STARTED reports the revert and brings back the
            // saved device user id.
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            Assert.True(SaidNow("Reverting to user on device"));
            Assert.Equal(deviceUserId, Global.CurrentUserId);
        }

        [Fact]
        public void ResetPassword_RefusesAWrongOrOldCode_ThenTheNewPasswordLogsIn()
        {
            using var backend = new Backend();
            StartAndRegister(backend, "ann@example.com", "secret123");
            Phone.Start(backend);
            Driver.Tap("LOG IN");
            Phone.On<UserLoginPage>();
            Driver.Tap("Forgot password?");
            Phone.On<UserResetPasswordRequestPage>();
            Driver.Type("userEmail", "ann@example.com");

            // The server mails the code the phone saved on the user record: read it from there.
            string RequestCode()
            {
                // Waits out any earlier message, then asks again, so each call gets a fresh code.
                Phone.Until(() => Driver.TopPopup == null);
                Driver.Tap("RESET PASSWORD");
                Phone.Until(() => Driver.TopPopup is ViewPopups.VerificationCodePopup);
                // Read from the backend row once the code popup is showing, by which time the
                // phone has saved the token.
                return (string)User(backend, "ann@example.com")["UserPasswordResetToken"];
            }
            var code = RequestCode();
            // The code must be exactly eight digits.
            Assert.Matches("^[0-9]{8}$", code);
            // Chooses a code guaranteed to differ from the real one, whatever that turns out to
            // be.
            Driver.Type("codeEntry", code == "12345678" ? "87654321" : "12345678");
            Driver.Tap("VERIFY");
            Phone.Until(() => SaidNow("Verification code invalid"));

            // A code older than five minutes: the phone's clock can't be moved, so the code's time is.
            code = RequestCode();
            // The page checks the expiry on its own private user field, so reflection reaches it
            // there. Moving the expiry back six minutes takes it past the five-minute limit.
            // Renaming the field breaks this line.
            var held = (UserItem)typeof(UserResetPasswordRequestPage).GetField("user", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Driver.CurrentPage);
            held.UserPasswordResetTokenExpires = held.UserPasswordResetTokenExpires.AddMinutes(-6);
            Driver.Type("codeEntry", code);
            Driver.Tap("VERIFY");
            // An exact count of 2 is needed because the first "invalid" reply is still in Said.
            Phone.Until(() => Said.Count(x => x == "Verification code invalid") == 2);

            // A third, fresh code that has not been tampered with is accepted.
            Driver.Type("codeEntry", RequestCode());
            Driver.Tap("VERIFY");
            Phone.On<UserResetPasswordPage>();
            Driver.Type("NewPassword", "newpass99");
            Driver.Type("ConfirmNewPassword", "newpass99");
            Driver.Tap("SAVE PASSWORD");
            Phone.On<ActivityPage>();
            var row = User(backend, "ann@example.com");
            Assert.Equal(Crypto.HashSHA512("newpass99"), (string)row["UserPassword"]);
            // The token is cleared once the password is saved, so the same code can't be used
            // again.
            Assert.Null((string)row["UserPasswordResetToken"]);

            // A new phone proves that the new hash came from the backend, not from local data.
            Phone.Start(backend);
            Driver.Tap("LOG IN");
            Phone.On<UserLoginPage>();
            LogIn("ann@example.com", "newpass99");
            Phone.On<ActivityPage>();
            Assert.Equal((string)row["id"], Global.CurrentUserId);
        }

        [Fact]
        public void LogOut_FromSettings_MakesTheLoginPageTheRoot_AndTheNextStartOpensOnIt()
        {
            using var backend = new Backend();
            var phone = StartAndRegister(backend, "ann@example.com", "secret123");
            // Row 8 asks for confirmation before logging out.
            Settings(8);
            Phone.Until(() => Driver.TopPopup is ViewPopups.ConfirmationPopup);
            // CANCEL must leave the user logged in.
            Driver.Tap("CANCEL");
            Assert.NotNull(Global.CurrentUser);
            Driver.Pick("dataGrid", 8);
            Phone.Until(() => Driver.TopPopup is ViewPopups.ConfirmationPopup);
            Driver.Tap("OK");
            Phone.On<UserLoginPage>();
            Assert.Null(Global.CurrentUser);
            // Only the login page remains in the detail stack, so going back can't return to a
            // logged-in page.
            Assert.Single(((FlyoutPage)Application.Current.MainPage).Detail.Navigation.NavigationStack);

            // Restarting the same folder shows the logged-out state was saved.
            Phone.Start(backend, phone);
            Assert.IsType<UserLoginPage>(Driver.CurrentPage);
            Assert.Null(Global.CurrentUser);
        }

        [Fact]
        public void DeleteAccount_OfTheDeviceUser_TakesTheWordDelete_ButNotWhileSubscribed()
        {
            using var backend = new Backend();
            var phone = Phone.NewFolder("device");
            Phone.Start(backend, phone);
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            var id = Global.CurrentUserId;

            // The same phone restarted with a paid store, so its own user becomes subscribed.
            Phone.Start(backend, phone, store: new PaidBilling(PaidBilling.Yearly4Users));
            Phone.Until(() => Global.HasSubscription, 30000);
            OpenDeleteAccount();
            // Even the correct word is refused while a subscription is active.
            DeleteAccount("DELETE", "Subscription must be fully expired");

            Phone.Start(backend, phone);   // the subscription has ended
            Phone.Until(() => !Global.HasSubscription, 30000);
            OpenDeleteAccount();
            // Lower case is refused: the word has to match DELETE exactly.
            DeleteAccount("delete", "Type DELETE to proceed");
            DeleteAccount("DELETE", "Account deleted");
            Phone.On<AppLaunchPage>();
            // The device user's row is kept but flagged as deleted.
            Assert.True((bool)backend.Rows("UserItem").Single(u => (string)u["id"] == id)["deleted"]);
        }

        [Fact]
        public void Profile_SavesDetailsPasswordAndPhoto_WhichStayAfterARestart_AndClearsThePhoto()
        {
            using var backend = new Backend();
            // The photo lives in its own folder and is passed to the phone as the picture that
            // Take Photo returns.
            var photo = Path.Combine(Phone.NewFolder("photo"), "me.png");
            // Fixed image bytes; they are compared later with the image the backend stores.
            File.WriteAllBytes(photo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
            var phone = StartAndRegister(backend, "ann@example.com", "secret123");
            Phone.Start(backend, phone, photo: photo);
            Settings(4);
            Phone.On<UserProfilePage>();
            // A blank first name blocks the save before any other field is checked.
            Driver.Type("UserFirstName", "");
            Driver.TapToolbar("Save");
            Assert.Equal("First name cannot be blank", Phone.Text("UserFirstNameError"));
            Driver.Type("UserFirstName", "Anne");
            Driver.Type("UserName", "Ann L");
            Driver.Pick("tabView", 1);
            // A new password with the wrong current password is refused.
            Driver.Type("CurrentPassword", "wrong1234");
            Driver.Type("NewPassword", "brandnew77");
            Driver.Type("ConfirmNewPassword", "brandnew77");
            Driver.TapToolbar("Save");
            Assert.Equal("Enter current password", Phone.Text("CurrentPasswordError"));
            Driver.Type("CurrentPassword", "secret123");
            Driver.TapToolbar("Take Photo");
            Driver.TapToolbar("Save");
            Phone.On<SettingsListPage>();
            var row = User(backend, "ann@example.com");
            Assert.Equal("Ann L", (string)row["UserName"]);
            Assert.Equal(Crypto.HashSHA512("brandnew77"), (string)row["UserPassword"]);
            // The image is stored in a separate UserItemImage row linked by UserImageId, holding
            // the base64 of the file's bytes.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(photo)), (string)backend.Rows("UserItemImage").Single(i => (string)i["id"] == (string)row["UserImageId"])["UserImage"]);

            // A restart shows the saved details persist.
            Phone.Start(backend, phone, photo: photo);
            Settings(4);
            Phone.On<UserProfilePage>();
            Assert.Equal("Ann L", Phone.Text("UserName"));
            // Clear Image shows a popup, which has to close before Save can be tapped.
            Driver.TapToolbar("Clear Image");
            Phone.Until(() => Driver.TopPopup == null);
            Driver.TapToolbar("Save");
            Phone.On<SettingsListPage>();
            // Clearing the image unlinks it. A save with no password fields leaves the password
            // hash unchanged.
            Assert.Null((string)User(backend, "ann@example.com")["UserImageId"]);
            Assert.Equal(Crypto.HashSHA512("brandnew77"), (string)User(backend, "ann@example.com")["UserPassword"]);

            Settings(4);
            Phone.On<UserProfilePage>();
            // Tapping the image itself, without Take Photo, is enough for a new image id to be
            // saved.
            Driver.Tap("userImage");
            Driver.TapToolbar("Save");
            Phone.On<SettingsListPage>();
            Assert.NotNull((string)User(backend, "ann@example.com")["UserImageId"]);
        }
    }
}
