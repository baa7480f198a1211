using Xamarin.Essentials;

namespace Client.Services
{
    public static class Utility
    {
        /// <summary>
        /// Piattaforma del dispositivo, e.g. "UWP", as the server takes it in GetCoursesRequest
        /// </summary>
        public static string getPlatform()
        {
            return DeviceInfo.Platform.ToString();
        }
    }
}
