using System.IO;
using System.Linq;
using Client.Services;
using Client.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Client.Tests
{
    [Collection("App")]
    public class LoginTests
    {
        /// <summary>
        /// Chooses the domain, types the user and password and taps the login button, as a user does.
        /// </summary>
        static void SignIn(Session session, int domain, string username, string password)
        {
            LoginView login = session.Top<LoginView>();
            session.On(() =>
            {
                Session.All<Picker>(login).Single().SelectedIndex = domain;
                Entry[] entries = Session.All<Entry>(login).ToArray();
                entries[0].Text = username;
                entries[1].Text = password;
                Session.All<ImageButton>(login).Single().SendClicked();
            });
        }

        static string Error(Session session, LoginView login) =>
            session.Until(() => Session.Named<Label>(login, "LoginError"), label => label.IsVisible).Text;

        static string[] Ranges(Session session)
        {
            BusinessLinesView page = session.Top<BusinessLinesView>();
            return session.Until(() => Session.All<Button>(page).Select(b => b.Text).ToArray(), texts => texts.Length > 0);
        }

        static string RangeTitle(Session session)
        {
            CourseView page = session.Top<CourseView>();
            return session.On(() => Session.Named<Label>(page, "RangeTitle").Text);
        }

        static void BackToLogin(Session session) => session.On(() => session.Phone.Navigation.PopAsync());

        [Fact]
        public void OldLoginSignsInOrTellsWhatWentWrong()
        {
            using (Session session = new Session().Start())
            {
                LoginView login = session.Top<LoginView>();
                SignIn(session, 0, null, "mario1");
                Assert.Equal("Wrong Username or Password", Error(session, login));
                session.On(() => Session.Named<Label>(login, "LoginError").IsVisible = false);
                SignIn(session, 0, "mario", "wrong");
                Assert.Equal("Wrong Username or Password", Error(session, login));

                SignIn(session, 0, "mario", "mario1");
                Assert.Equal(new[] { "Trucks", "Buses" }, Ranges(session));
                Assert.Equal(new[] { "Login (Old STST)", "mario", "IT", "user", "Mario", "Rossi" },
                    new[] { "domain", "username", "market", "role", "name", "surname" }.Select(key => Preferences.Get(key, null)));
                Assert.Equal("mario1", SecureStorage.GetAsync("password").Result);
                Assert.Equal(3, RealmService.getMarkets().Count);

                BackToLogin(session);
                session.StopServer();
                session.On(() => Session.Named<Label>(login, "LoginError").IsVisible = false);
                SignIn(session, 0, "mario", "mario1");
                Assert.Equal("Could not reach the server, please check internet connection and proxy configuration.", Error(session, login));
            }
        }

        [Fact]
        public void DealerLoginTakesTheMarketOfTheAnswer()
        {
            using (Session session = new Session().Start())
            {
                LoginView login = session.Top<LoginView>();
                SignIn(session, 1, "dealer", "wrong");
                Assert.Equal("Wrong Username or Password", Error(session, login));

                SignIn(session, 1, "dealer", "dealer1");
                Assert.Equal(new[] { "Camions" }, Ranges(session));
                Assert.Equal("FR", Preferences.Get("market", null));
                Assert.Equal("Login Dealer (TorbeLor)", Preferences.Get("domain", null));
            }
        }

        [Fact]
        public void InternalLoginGoesThroughEplAndTheProxy()
        {
            using (Session session = new Session().Start())
            {
                LoginView login = session.Top<LoginView>();
                SignIn(session, 2, "paolo", "paolo1");
                Assert.StartsWith("User not allowed", Error(session, login));
                session.On(() => Session.Named<Label>(login, "LoginError").IsVisible = false);
                SignIn(session, 2, "luca", "wrong");
                Assert.Equal("Wrong Username or Password", Error(session, login));

                SignIn(session, 2, "luca", "luca1");
                Assert.Equal(new[] { "Trucks", "Buses" }, Ranges(session));
                Assert.True(RestService.useProxy);
                Assert.Equal(("luca", "luca1"), (RestService.proxyUser, RestService.proxyPwd));

                BackToLogin(session);
                session.StopServer();
                session.On(() => Session.Named<Label>(login, "LoginError").IsVisible = false);
                SignIn(session, 2, "luca", "luca1");
                Assert.Equal("Could not reach authentication server, check internet connection and proxy configuration.", Error(session, login));
            }
        }

        [Fact]
        public void SecondStartSignsInWithTheStoredUser()
        {
            using (Session session = new Session().Start())
            {
                SignIn(session, 0, "mario", "mario1");
                Ranges(session);
                // An older version kept the password in Preferences.
                File.Delete(Path.Combine(session.DeviceDir, "securestorage.json"));
                Preferences.Set("password", "mario1");

                session.Start();
                Assert.Equal(new[] { "Trucks", "Buses" }, Ranges(session));
                Assert.Equal("mario1", SecureStorage.GetAsync("password").Result);
                Assert.Null(Preferences.Get("password", null));
            }
        }

        [Fact]
        public void DeepLinkOpensTheRangeOfItsMarket()
        {
            using (Session session = new Session().Start("client://open?market=FR&range=TRK"))
            {
                SignIn(session, 0, "mario", "mario1");
                Assert.Equal("Camions", RangeTitle(session));
                Assert.Equal("FR", Preferences.Get("market", null));

                // Signed in, the start opens the range without a sign-in call: the server is not even there.
                session.StopServer();
                session.Start("client://open?market=FR&range=TRK");
                Assert.Equal("Camions", RangeTitle(session));
            }
        }
    }
}
