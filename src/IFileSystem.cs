namespace Client
{
    /// <summary>
    /// Memoria del dispositivo dove i corsi vengono scaricati; the platform registers it in DependencyService
    /// </summary>
    public interface IFileSystem
    {
        string GetExternalStorage();
    }
}
