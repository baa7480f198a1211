/*
 * Shows a page with a web view that loads either a given URI or a URL built from a base URL,
 * folder and file, and shows a back button only on iOS that pops this page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebView : ContentPage
    {
        public WebView(Uri uri)
        {
            InitializeComponent();
            webView.Source = uri;
            // Only this constructor also sets the control's Uri, as a string.
            webView.Uri = uri.ToString();
            BtnBack.IsVisible = Device.RuntimePlatform == Device.iOS;
            BtnBack.Clicked += BtnBack_Clicked;
        }
        private void BtnBack_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        public WebView(string folder, string file)
        {
            InitializeComponent();
            // For example, folder "docs" and file "a.html" give base + "/docs/a.html".
            webView.Source = DependencyService.Get<IBaseUrl>().Get() + "/" + folder + "/" + file;
            BtnBack.IsVisible = Device.RuntimePlatform == Device.iOS;
            BtnBack.Clicked += BtnBack_Clicked;
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (webView != null)
            {
                // Drops the page's reference to the control each time the page disappears.
                webView = null;
            }
        }
    }
}
