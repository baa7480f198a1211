using Client.Views;
using Xamarin.Forms;

namespace Client
{
    public class App : Application
    {
        /// <summary>
        /// parameters is the deep link the app was opened with, e.g. "client://open?market=IT&amp;range=TRK", or null
        /// </summary>
        public App(string parameters)
        {
            MainPage = new NavigationPage(new LoginView(parameters));
        }
    }
}
