using Xamarin.Forms;

namespace Client
{
    /// <summary>
    /// WebView that also carries its address as a string, for the platform renderers
    /// </summary>
    public class HybridWebView : Xamarin.Forms.WebView
    {
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(nameof(Uri), typeof(string), typeof(HybridWebView), default(string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }
    }
}
