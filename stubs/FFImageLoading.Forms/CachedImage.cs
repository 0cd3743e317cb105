// Stand-in for FFImageLoading (Xamarin.FFImageLoading.Forms): CachedImage is a plain Xamarin.Forms Image
// (no download cache headless); the Transformations namespace only has to exist for a `using`.
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
    }
}

namespace FFImageLoading.Transformations
{
    public class CircleTransformation
    {
    }
}
