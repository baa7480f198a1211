/*
 * Request body that RestService serializes to JSON for every sign-in call, with the username and
 * password properties.
 */
namespace Client.Model
{
    public class AuthenticateRequest
    {
        public AuthenticateRequest(string username, string password)
        {
            this.username = username;
            this.password = password;
        }

        public string username { get; set; }
        public string password { get; set; }
    }
}
