// Stand-in for Xamarin.Essentials.Preferences: the values are kept in DEVICE_DIR/preferences.json.
namespace Xamarin.Essentials
{
    /// <summary>
    /// Set with a null value keeps a null entry in this stub, so Get then returns null instead of
    /// the default; Xamarin.Essentials removes the key instead.
    /// </summary>
    public static class Preferences
    {
        const string File = "preferences.json";

        public static string Get(string key, string defaultValue) =>
            DeviceStore.Load(File).TryGetValue(key, out string value) ? value : defaultValue;

        public static void Set(string key, string value)
        {
            var values = DeviceStore.Load(File);
            values[key] = value;
            DeviceStore.Save(File, values);
        }

        public static void Remove(string key)
        {
            var values = DeviceStore.Load(File);
            values.Remove(key);
            DeviceStore.Save(File, values);
        }
    }
}
