/*
 * This head's push messaging (what Firebase messaging and the notification hub registration are on
 * the device): RegisterUserWithHub registers the app's message template for this installation with
 * the backend and tags the installation with the user (the app's own RegisterUserWithNotificationHub).
 * While the app runs (from the moment it listens, as FCM delivers to a registered device after any
 * restart) the pushes queued for this installation are fetched every few seconds and raised as
 * OnMessageReceived on the UI thread. A chat push is also shown as a notification unless the chat
 * page asked to suppress it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.NotificationHubs;
using Newtonsoft.Json.Linq;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using Xamarin.Forms;
using Xamarin.Forms.Headless;

[assembly: Dependency(typeof(TimesheetExpress.Host.MessageManager))]

namespace TimesheetExpress.Host
{
    public class MessageManager : IMessageManager
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        object pollingLoop;

        public UserItem CurrentUser { get; set; }
        public string DeviceToken { get; set; }
        public bool IsSuppressChatMessageForwarding { get; set; }

        EventHandler<MessageEventArgs> received;

        public event EventHandler<MessageEventArgs> OnMessageReceived
        {
            add { received += value; Poll(); }
            remove { received -= value; }
        }

        public void DoOnMessageReceived(MessageEventArgs e)
        {
            if (e.IsChatMessage && !IsSuppressChatMessageForwarding)
                HeadlessForms.Notices.Add(e.messageTitle + ": " + e.messageData);

            received?.Invoke(this, e);
        }

        public Task<string> GetDeviceRegistrationIdAsync(string token, NotificationHubClient hub)
        {
            return Task.FromResult(Global.DB?.CurrentClient?.InstallationId);
        }

        public async void RegisterUserWithHub(UserItem userItem)
        {
            CurrentUser = userItem;
            try
            {
                var installationId = await GetDeviceRegistrationIdAsync(DeviceToken, null);
                var body = new JObject { ["template"] = Constants.NotificationTemplateFCM }.ToString();
                await Http.PutAsync($"{Constants.ApplicationURL}/push/installations/{installationId}", new StringContent(body, Encoding.UTF8, "application/json"));
                await Global.RegisterUserWithNotificationHub(userItem);
            }
            catch (Exception)
            {
                // Offline: the device registers again at its next login or sync.
            }

            Poll();
        }

        // One poll a UI loop: a device started again (a new loop) polls again, with nothing suppressed.
        void Poll()
        {
            if (pollingLoop != HeadlessForms.Loop)
            {
                pollingLoop = HeadlessForms.Loop;
                IsSuppressChatMessageForwarding = false;
                Device.StartTimer(TimeSpan.FromSeconds(2), () => { _ = FetchPushes(); return true; });
            }
        }

        async Task FetchPushes()
        {
            try
            {
                var installationId = Global.DB?.CurrentClient?.InstallationId;
                if (installationId == null || Global.CurrentUser == null)
                    return;

                var pushes = JArray.Parse(await Http.GetStringAsync($"{Constants.ApplicationURL}/push/{installationId}"));
                foreach (var push in pushes)
                {
                    var data = (JObject)(push["data"] ?? push);
                    DoOnMessageReceived(new MessageEventArgs
                    {
                        conversationId = (string)data["conversationId"],
                        messageData = (string)data["messageData"],
                        messageId = (string)data["messageId"],
                        messageTitle = (string)data["messageTitle"],
                    });
                }
            }
            catch (Exception)
            {
                // Offline: nothing arrives until the backend answers again.
            }
        }
    }
}
