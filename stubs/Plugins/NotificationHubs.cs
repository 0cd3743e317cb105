// Stand-in for Microsoft.Azure.NotificationHubs: the app names NotificationHubClient only as a parameter
// type (IMessageManager); push delivery is done by the backend replacement.
namespace Microsoft.Azure.NotificationHubs
{
    public class NotificationHubClient
    {
    }
}
