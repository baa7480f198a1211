/*
 * A Xamarin.Forms ScrollView subclass whose parameterless constructor only calls the base
 * constructor.
 */
namespace Client.Views
{
    public class CustomScrollView : Xamarin.Forms.ScrollView
    {
        public CustomScrollView() : base()
        {
        }
    }
}
