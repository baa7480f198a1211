// Stand-in for Xamarin.Essentials.DeviceInfo: the app runs here as on a PC, the UWP platform.
namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static DevicePlatform Platform => new DevicePlatform("UWP");
    }

    public readonly struct DevicePlatform
    {
        readonly string name;

        public DevicePlatform(string name)
        {
            this.name = name;
        }

        public override string ToString() => name;
    }
}
