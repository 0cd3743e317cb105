/*
 * Reports whether Play Services or the App Store is available.
 */
namespace TimesheetExpress.Interfaces
{
    public interface IStoreInfo
    {
        bool IsPlayServicesOrAppStoreAvailable();
    }
}
