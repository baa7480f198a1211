// Stand-in for the device's storage, as a platform project implements it for the app: the courses
// are kept in DEVICE_DIR/storage, and the WebView reaches them through that folder's file URI.
using System;
using System.IO;
using Client;

namespace Phone
{
    class DeviceStorage : IFileSystem, IBaseUrl
    {
        public string GetExternalStorage()
        {
            string storage = Path.Combine(Environment.GetEnvironmentVariable("DEVICE_DIR"), "storage");
            Directory.CreateDirectory(storage);
            return storage;
        }

        public string Get() => new Uri(GetExternalStorage()).AbsoluteUri;
    }
}
