// Stand-in for Microsoft.AppCenter.Analytics / Microsoft.AppCenter.Crashes: the app only imports these
// namespaces and calls nothing in them, so each holds one empty placeholder type.
namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
    }
}
