// Stand-in for the device's app storage behind Xamarin.Essentials: the folder DEVICE_DIR (set by the
// Phone) plays it, and each store is a JSON file there, so a second start finds what the first one kept.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    static class DeviceStore
    {
        public static string Directory => Environment.GetEnvironmentVariable("DEVICE_DIR");

        public static Dictionary<string, string> Load(string name)
        {
            string path = Path.Combine(Directory, name);
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }

        public static void Save(string name, Dictionary<string, string> values)
        {
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(Path.Combine(Directory, name), JsonConvert.SerializeObject(values));
        }
    }
}
