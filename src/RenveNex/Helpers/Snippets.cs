using Xamarin.Forms;

namespace RenveNex.Helpers
{
    internal class Snippets
    {
        public Snippets()
        {
        }
    }
}
