namespace Client
{
    /// <summary>
    /// Indirizzo della memoria dei corsi per la WebView; the platform registers it in DependencyService
    /// </summary>
    public interface IBaseUrl
    {
        string Get();
    }
}
