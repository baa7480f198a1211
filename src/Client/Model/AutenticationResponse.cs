namespace Client.Model
{
    /// <summary>
    /// Risposta del login dealer
    /// </summary>
    public class AutenticationResponse
    {
        public string name { get; set; }
        public string surname { get; set; }
        public Market market { get; set; }
    }
}
