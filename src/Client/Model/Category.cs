using System.Collections.Generic;

namespace Client.Model
{
    /// <summary>
    /// Categoria dei corsi; parent is null for a root
    /// </summary>
    public class Category
    {
        public string id { get; set; }
        public string description { get; set; }
        public string parent { get; set; }
        public List<string> idAncestors { get; set; } = new List<string>();
    }
}
