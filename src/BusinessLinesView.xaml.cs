/*
 * Shows the current market's business lines as buttons, each pushing a CourseView for its line.
 * The constructor starts LoadRanges without waiting for it. LoadRanges refreshes the stored market
 * from the server when online, builds the buttons from storage, and then opens the deep-linked
 * line if one is found.
 */
using System;
using Client.Model;
using Client.Model.Requests;
using Client.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusinessLinesView : ContentPage
    {
        /// <summary>
        /// Linee di business del mercato corrente; range, when it names one of them, opens it at once
        /// </summary>
        public BusinessLinesView(string range)
        {
            InitializeComponent();
            LoadRanges(range);
        }

        /// <summary>
        /// This is async void, so the page appears before loading ends.
        /// </summary>
        private async void LoadRanges(string range)
        {
            toggleActivityIndicator();
            string market = Preferences.Get("market", null);
            // Online, the market's courses are fetched again; offline or when that fails, the stored ones are shown.
            if (await RestService.isOnline())
            {
                Market courses = await RestService.GetCourses(new GetCoursesRequest(Utility.getPlatform(), market));
                if (courses != null)
                    RealmService.clearMarket(market);
                RealmService.setMarket(courses);
            }

            foreach (Model.Range item in RealmService.getRanges(market))
            {
                Button button = new Button { Text = item.description };
                // Each loop pass captures its own item, so every button opens its own line.
                button.Clicked += async (sender, e) => await Navigation.PushAsync(new CourseView(item));
                layout.Children.Add(button);
            }
            toggleActivityIndicator();

            // The linked line is pushed only after the list is built, so Back returns to the full
            // list.
            Model.Range linked = RealmService.getRange(range);
            if (linked != null)
                MainThread.BeginInvokeOnMainThread(async () => await Navigation.PushAsync(new CourseView(linked)));
        }

        /// <summary>
        /// This flips each flag instead of setting it, so calls must come in pairs, as in
        /// LoadRanges.
        /// </summary>
        void toggleActivityIndicator()
        {
            activity.IsEnabled = !activity.IsEnabled;
            activity.IsRunning = !activity.IsRunning;
            activity.IsVisible = !activity.IsVisible;
        }
    }
}
