// Stand-in for Xamarin.Essentials.SecureStorage: the values are kept in DEVICE_DIR/securestorage.json
// (a device keeps them in its key store). Reading is asynchronous, as on a device.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        const string File = "securestorage.json";

        public static async Task<string> GetAsync(string key)
        {
            // The answer comes after the work that asked for it, on the same thread when that has a loop.
            await Task.Yield();
            return DeviceStore.Load(File).TryGetValue(key, out string value) ? value : null;
        }

        public static Task SetAsync(string key, string value)
        {
            var values = DeviceStore.Load(File);
            values[key] = value;
            DeviceStore.Save(File, values);
            return Task.CompletedTask;
        }
    }
}
