using System.Collections.Generic;
using Realms;

namespace Client.Model
{
    /// <summary>
    /// Linea di business, con i suoi corsi
    /// </summary>
    public class Range : RealmObject
    {
        public string code { get; set; }
        public string description { get; set; }
        public IList<Course> courses { get; } = new List<Course>();
    }
}
