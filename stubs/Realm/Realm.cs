// Replacement for the Realm database (not served here): the objects are kept as JSON in
// DEVICE_DIR/default.realm (DEVICE_DIR set by the Phone), read by GetInstance and written at the end of each Write, so a second
// start finds them. An object's related objects are kept inside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Realms
{
    public class RealmObject
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    public class Realm
    {
        readonly string path;
        readonly JObject stored;
        readonly Dictionary<Type, IList> objects = new Dictionary<Type, IList>();

        Realm(string path)
        {
            this.path = path;
            stored = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        public static Realm GetInstance()
        {
            string folder = Environment.GetEnvironmentVariable("DEVICE_DIR");
            Directory.CreateDirectory(folder);
            return new Realm(Path.Combine(folder, "default.realm"));
        }

        public IQueryable<T> All<T>() where T : RealmObject => Objects<T>().AsQueryable();

        /// <summary>
        /// Adds the object; with update, an object of the same primary key is replaced by it.
        /// </summary>
        public T Add<T>(T obj, bool update = false) where T : RealmObject
        {
            List<T> list = Objects<T>();
            PropertyInfo key = typeof(T).GetProperties().FirstOrDefault(p => p.GetCustomAttribute<PrimaryKeyAttribute>() != null);
            int index = key == null ? -1 : list.FindIndex(o => Equals(key.GetValue(o), key.GetValue(obj)));
            if (index >= 0 && !update)
                throw new InvalidOperationException("An object with this primary key is already stored.");
            if (index >= 0)
                list[index] = obj;
            else
                list.Add(obj);
            return obj;
        }

        public void Write(Action action)
        {
            action();
            foreach (var pair in objects)
                stored[pair.Key.FullName] = JArray.FromObject(pair.Value);
            File.WriteAllText(path, stored.ToString(Formatting.None));
        }

        List<T> Objects<T>()
        {
            if (!objects.TryGetValue(typeof(T), out IList list))
            {
                list = stored[typeof(T).FullName]?.ToObject<List<T>>() ?? new List<T>();
                objects[typeof(T)] = list;
            }
            return (List<T>)list;
        }
    }
}
