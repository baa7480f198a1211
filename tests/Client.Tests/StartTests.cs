/*
 * Starts the app with no link and checks that the login page shows the first domain, then that the
 * screen log names the login view and the version.
 */
using System.Linq;
using Client.Views;
using Xamarin.Forms;
using Xunit;

namespace Client.Tests
{
    [Collection("App")]
    public class StartTests
    {
        [Fact]
        public void StartShowsLoginWithTheFirstDomain()
        {
            using (Session session = new Session().Start())
            {
                LoginView login = session.Top<LoginView>();
                Assert.Equal("Login (Old STST)", session.On(() => (string)Session.All<Picker>(login).Single().SelectedItem));
                // Polls the screen text every 50 ms for up to 15 seconds, and fails with the
                // screen's contents if the text never appears.
                session.Until(() => session.Screen.ToString().Contains("== LoginView") && session.Screen.ToString().Contains("Version: 4.3"));
            }
        }
    }
}
