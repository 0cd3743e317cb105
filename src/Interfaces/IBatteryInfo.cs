/*
 * Checks whether battery optimizations are enabled and exposes a StartSetting entry point.
 */
namespace TimesheetExpress.Interfaces
{
    public interface IBatteryInfo
    {
        void StartSetting();
        bool CheckIsEnableBatteryOptimizations();
    }
}
