/*
 * Shows a login page that fills in the saved domain and username and signs in by itself when it
 * also finds a stored password. Login reads market and range from the query of an optional link.
 * It then either authenticates against the chosen domain or, when a link arrives and a username is
 * already saved, reuses the stored credentials without calling the server. A successful sign-in
 * saves domain, username, password, market, role and names, loads the markets into RealmService,
 * and opens BusinessLinesView with the range. The activity indicator's IsRunning doubles as a busy
 * flag, so each Login run toggles it on at the start and off at the end.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Client.Model;
using Client.Services;
using Client.ViewModel;
using Xamarin.Essentials;
using System.Web;

namespace Client.Views {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginView : ContentPage {
		/// <summary>
		/// Bound as BindingContext, so Login reads the Domain, Username and Password the user typed
		/// or the constructor restored.
		/// </summary>
		LoginViewModel loginViewModel = new LoginViewModel();
        /// <summary>
        /// Link text from the caller. Null or empty means no link; anything else must be an
        /// absolute URI, because new Uri throws on a relative string.
        /// </summary>
        private string parameters = null;
        public LoginView(string parameters) {
			this.parameters = parameters;
			InitializeComponent ();
			lblVersion.Text = "Version: 4.3";
			BindingContext = loginViewModel;
			loginViewModel.Domain = Preferences.Get("domain", null);
			loginViewModel.Username = Preferences.Get("username", null);
			// With no saved domain, the page defaults to the first case of the switch in Login.
			if (loginViewModel.Domain == null)
				loginViewModel.Domain = "Login (Old STST)";
			// Started without awaiting, since a constructor cannot await. The page appears while
			// secure storage is read, and sign-in starts on its own only when both username and
			// password exist.
			LoadStoredCredentials();
        }

		async void LoadStoredCredentials()
		{
			loginViewModel.Password = await GetStoredPassword();
			if (loginViewModel.Username != null && loginViewModel.Password != null)
				Login();
		}

		/// <summary>
		/// Reads secure storage first. If it is empty, a password kept in plain preferences is
		/// moved into secure storage and the preference is removed, so later calls find it there.
		/// Returns null when neither store has one.
		/// </summary>
		private static async Task<string> GetStoredPassword()
		{
			string password = await SecureStorage.GetAsync("password");
			if (password == null)
			{
				password = Preferences.Get("password", null);
				if (password != null)
				{
					await SecureStorage.SetAsync("password", password);
					Preferences.Remove("password");
				}
			}
			return password;
		}

		void OnLogin(object sender, EventArgs args)
		{
			Login();
		}

		async void Login()
		{
			// One login at a time: a tap during the stored sign-in, or the other way round, is left out.
			if (activity.IsRunning)
				return;
			// Turns the busy state on; the call at the end of Login turns it off again.
			toggleActivityIndicator();
            String market=null, range=null;
            if (parameters != null && parameters!="")
            {
                Uri uri = new Uri(parameters);
                // For a query such as ?market=A&range=5, market is "A" and range is "5"; a missing
                // key gives null.
                NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);               
                market = query.Get("market");
                range = query.Get("range");
                Preferences.Set("market", market);
            }

			// The server is contacted when there is no link, or when a link arrives but no
			// username has been saved yet; otherwise the stored-credentials branch runs.
			if (parameters==null || parameters=="" || (parameters!=null && Preferences.Get("username", null)==null))
			{ 
			// Domain must match a case label exactly; any other value skips sign-in and only
			// clears the indicator.
			switch (loginViewModel.Domain) {
			case "Login (Old STST)":
					RestService.useProxy = false;
					AutenticateResponse response = await RestService.Authenticate(new AuthenticateRequest(loginViewModel.Username, loginViewModel.Password));
					// Success requires verify to equal "1". A null response means the server was
					// not reached and gets its own message.
					if (response != null && response.verify.Equals("1"))
					{
						LoginError.IsVisible = false;
						Preferences.Set("domain", loginViewModel.Domain);
						Preferences.Set("username", loginViewModel.Username);
						await SecureStorage.SetAsync("password", loginViewModel.Password);
                        // A market from the link takes priority over the server's, but role is
                        // still derived from the server's market.
                        Preferences.Set("market", (market!=null?market:response.data.market));
                        Preferences.Set("role", response.data.market == "ATQnRY" ? "admin" : "user");
                        Preferences.Set("name", response.data.name);
						Preferences.Set("surname", response.data.surname);
						// Markets must be loaded before getMarket can replace the link's market
						// value with that market's code.
						RealmService.setMarkets(await RestService.GetMarkets());
						if (market!=null && market!="")
						{
									Preferences.Set("market", RealmService.getMarket(market).code);
						}
						await Navigation.PushAsync(new BusinessLinesView(range));
					}
					else
					{
						LoginError.Text = response!=null ? "Wrong Username or Password" : "Could not reach the server, please check internet connection and proxy configuration.";
						LoginError.IsVisible = true;
					}
					break;
			case "Login Dealer (TorbeLor)":
                    RestService.useProxy = false;
                    AutenticationResponse responseDealer = await RestService.TorbeLorAuthenticate(new AuthenticateRequest(loginViewModel.Username, loginViewModel.Password));
					// This domain counts any non-null response as success; there is no verify
					// field to check.
					if (responseDealer != null)
					{
							Preferences.Set("domain", loginViewModel.Domain);
							Preferences.Set("username", loginViewModel.Username);
							await SecureStorage.SetAsync("password", loginViewModel.Password);
							Preferences.Set("market", responseDealer.market.code);
							Preferences.Set("role", responseDealer.market.code == "ATQnRY" ? "admin" : "user");
							Preferences.Set("name", responseDealer.name);
							Preferences.Set("surname", responseDealer.surname);
							RealmService.setMarkets(await RestService.GetMarkets());
							if (market!=null && market!="")
							{
									Preferences.Set("market", RealmService.getMarket(market).code);
							}
							await Navigation.PushAsync(new BusinessLinesView(range));
					}
					else
					{
						LoginError.Text = "Wrong Username or Password";
						LoginError.IsVisible = true;
					}
						break;
			case "Login Internal (Ivecoeurope)":
                        // The static proxy settings are set before the first request of this
                        // branch and stay set even if sign-in fails.
                        RestService.useProxy = true;
                        RestService.proxyUser = loginViewModel.Username;
                        RestService.proxyPwd = loginViewModel.Password;
                        bool? epl = await RestService.EplAuthenticate(new AuthenticateRequest(loginViewModel.Username, loginViewModel.Password),0);
                        if(epl != null && epl==true)
                        {                            
							// The second check sends the username with a fixed string in place of
							// the typed password and also needs verify equal to "1".
							AutenticateResponse internalResponse = await RestService.BraritiaEuropeAuthenticate(new AuthenticateRequest(loginViewModel.Username, "xxx"));
                     	if (internalResponse != null && internalResponse.verify.Equals("1"))
					    {
						    LoginError.IsVisible = false;
						    Preferences.Set("domain", loginViewModel.Domain);
						    Preferences.Set("username", loginViewModel.Username);
						    await SecureStorage.SetAsync("password", loginViewModel.Password);
						    Preferences.Set("market", internalResponse.data.market);
                            Preferences.Set("role", internalResponse.data.market == "ATQnRY" ? "admin" : "user");
						    Preferences.Set("name", internalResponse.data.name);
						    Preferences.Set("surname", internalResponse.data.surname);
						    RealmService.setMarkets(await RestService.GetMarkets());
						    if (market!=null && market!="")
						    {
									Preferences.Set("market", RealmService.getMarket(market).code);
							}
						    await Navigation.PushAsync(new BusinessLinesView(range));
                        }
                        else
                        {
                            LoginError.Text = internalResponse != null ? "User not allowed on STST" : "Could not reach the server, check internet connection and proxy configuration.";
                            LoginError.IsVisible = true;
                        }
                        }                        
                        else
                        {
                            LoginError.Text = epl!=null ? "Wrong Username or Password" : "Could not reach authentication server, check internet connection and proxy configuration.";
                            LoginError.IsVisible = true;
                        }
				break;
			default: break;
			}

		}
		else
		{
			// Navigation happens only with a saved username, a stored password and a market;
			// otherwise the method just ends.
			string storedPassword = await GetStoredPassword();
			if (Preferences.Get("username", null) != null && storedPassword != null && Preferences.Get("market", null) != null)
			{
					// Only the internal domain restores the proxy credentials from storage; every
					// other domain turns the proxy off.
					if (Preferences.Get("domain", null) == "Login Internal (Ivecoeurope)")
					{
						RestService.useProxy = true;
						RestService.proxyUser = Preferences.Get("username", null);
						RestService.proxyPwd = storedPassword;
						await Navigation.PushAsync(new BusinessLinesView(range));
					} else
					{
						RestService.useProxy = false;
						await Navigation.PushAsync(new BusinessLinesView(range));
					}
			}
		}
	   toggleActivityIndicator();
	}

	/// <summary>
	/// Flips all three properties. Starting from stopped, each pair of calls restores the stopped
	/// state, which Login's guard relies on.
	/// </summary>
	void toggleActivityIndicator()
	{
		activity.IsEnabled = !activity.IsEnabled;
		activity.IsRunning = !activity.IsRunning;
		activity.IsVisible = !activity.IsVisible;
	}
	
	}
}
