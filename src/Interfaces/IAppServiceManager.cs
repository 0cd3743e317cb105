/*
 * Contract for a platform service that holds a location manager and can be started, resumed,
 * queried, saved and subscribed to.
 */
namespace TimesheetExpress.Interfaces
{
    public interface IAppServiceManager
    {
        ILocationManager LM { get; set; }
        void GetServiceStatus();
        bool StartService();
        void StartServiceFromResume();
        void SaveInstanceState();
        bool SubscribeServiceEvents();
        bool UnsubscribeServiceEvents();
    }
}
