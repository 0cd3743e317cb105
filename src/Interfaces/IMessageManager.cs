using Microsoft.Azure.NotificationHubs;
using System;
using System.Threading.Tasks;
using TimesheetExpress.Models;

namespace TimesheetExpress.Interfaces
{
    /// <summary>
    /// Push messaging contract. It holds the current user and device token, registers the user with
    /// an Azure Notification Hub, obtains a registration id for a token from a hub, and raises
    /// received messages as events.
    /// </summary>
    public interface IMessageManager
    {
        UserItem CurrentUser { get; set; }
        string DeviceToken { get; set; }
        bool IsSuppressChatMessageForwarding { get; set; }

        void DoOnMessageReceived(MessageEventArgs e);
        Task<string> GetDeviceRegistrationIdAsync(string token, NotificationHubClient hub);
        void RegisterUserWithHub(UserItem userItem);
        event EventHandler<MessageEventArgs> OnMessageReceived;
    }
}
