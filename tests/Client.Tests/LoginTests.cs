/*
 * Exercises the three login options by their index in SignIn: 0 for the old login, 1 for dealers
 * and 2 for internal users. Each test reads either the error that LoginView shows or what the
 * sign-in stored: ranges, Preferences, SecureStorage and RealmService markets. Stopping the server
 * partway through checks the connection messages. Later tests restart the app in the same Session
 * to check the stored sign-in and deep links.
 */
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
        [Fact]
        public void OldLoginSignsInOrTellsWhatWentWrong()
        {
            using (Session session = new Session().Start())
            {
                LoginView login = session.Top<LoginView>();
                // A missing username gives the same message as a wrong password.
                session.SignIn(0, null, "mario1");
                Assert.Equal("Wrong Username or Password", session.LoginError(login));
                session.SignIn(0, "mario", "wrong");
                Assert.Equal("Wrong Username or Password", session.LoginError(login));

                session.SignIn(0, "mario", "mario1");
                Assert.Equal(new[] { "Trucks", "Buses" }, session.Ranges());
                // The old login stores the domain, username, market, role, name and surname as
                // Preferences, and the password in SecureStorage.
                Assert.Equal(new[] { "Login (Old STST)", "mario", "IT", "user", "Mario", "Rossi" },
                    new[] { "domain", "username", "market", "role", "name", "surname" }.Select(key => Preferences.Get(key, null)));
                Assert.Equal("mario1", SecureStorage.GetAsync("password").Result);
                Assert.Equal(3, RealmService.getMarkets().Count);

                // Going back to the login page with the server stopped gives the connection
                // message, not the credentials message.
                session.Back();
                session.StopServer();
                session.SignIn(0, "mario", "mario1");
                Assert.Equal("Could not reach the server, please check internet connection and proxy configuration.", session.LoginError(login));
            }
        }

        [Fact]
        public void DealerLoginTakesTheMarketOfTheAnswer()
        {
            using (Session session = new Session().Start())
            {
                LoginView login = session.Top<LoginView>();
                session.SignIn(1, "dealer", "wrong");
                Assert.Equal("Wrong Username or Password", session.LoginError(login));

                session.SignIn(1, "dealer", "dealer1");
                Assert.Equal(new[] { "Camions" }, session.Ranges());
                // The dealer's market comes from the server's answer, FR here, not from the IT
                // that the old login gives mario.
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
                session.SignIn(2, "paolo", "paolo1");
                // Only the start of the message is checked for a user the server refuses.
                Assert.StartsWith("User not allowed", session.LoginError(login));
                session.SignIn(2, "luca", "wrong");
                Assert.Equal("Wrong Username or Password", session.LoginError(login));

                session.SignIn(2, "luca", "luca1");
                Assert.Equal(new[] { "Trucks", "Buses" }, session.Ranges());
                // After an internal sign-in, the user's own credentials are used for the proxy.
                Assert.True(RestService.useProxy);
                Assert.Equal(("luca", "luca1"), (RestService.proxyUser, RestService.proxyPwd));

                session.Back();
                session.StopServer();
                session.SignIn(2, "luca", "luca1");
                // The internal login gives its own wording when the server cannot be reached.
                Assert.Equal("Could not reach authentication server, check internet connection and proxy configuration.", session.LoginError(login));
            }
        }

        [Fact]
        public void SecondStartSignsInWithTheStoredUser()
        {
            using (Session session = new Session().Start())
            {
                session.SignIn(0, "mario", "mario1");
                session.Ranges();
                // An older version kept the password in Preferences.
                File.Delete(Path.Combine(session.DeviceDir, "securestorage.json"));
                Preferences.Set("password", "mario1");

                // The restart signs in with the stored user on its own, moves the password into
                // SecureStorage and removes it from Preferences.
                session.Start();
                Assert.Equal(new[] { "Trucks", "Buses" }, session.Ranges());
                Assert.Equal("mario1", SecureStorage.GetAsync("password").Result);
                Assert.Null(Preferences.Get("password", null));
            }
        }

        [Fact]
        public void DeepLinkOpensTheRangeOfItsMarket()
        {
            // The link's market and range decide which range opens after sign-in.
            using (Session session = new Session().Start("client://open?market=FR&range=TRK"))
            {
                session.SignIn(0, "mario", "mario1");
                Assert.Equal("Camions", session.RangeTitle());
                Assert.Equal("FR", Preferences.Get("market", null));

                // Signed in, the start opens the range without a sign-in call: the server is not even there.
                session.StopServer();
                session.Start("client://open?market=FR&range=TRK");
                Assert.Equal("Camions", session.RangeTitle());
            }
            // The internal sign-in stores the markets too, so the link's market is found on a fresh device.
            using (Session session = new Session().Start("client://open?market=IT&range=TRK"))
            {
                session.SignIn(2, "luca", "luca1");
                Assert.Equal("Trucks", session.RangeTitle());
                Assert.Equal("IT", Preferences.Get("market", null));
            }
        }
    }
}
