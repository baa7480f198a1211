namespace Client.Model
{
    /// <summary>
    /// Risposta del login: verify is "1" when the user is accepted
    /// </summary>
    public class AutenticateResponse
    {
        public string verify { get; set; }
        public UserData data { get; set; }

        public class UserData
        {
            public string market { get; set; }
            public string name { get; set; }
            public string surname { get; set; }
        }
    }
}
