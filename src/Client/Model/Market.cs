using System.Collections.Generic;
using Realms;

namespace Client.Model
{
    /// <summary>
    /// Mercato, con le sue linee di business
    /// </summary>
    public class Market : RealmObject
    {
        [PrimaryKey]
        public string code { get; set; }
        public string descrizione { get; set; }
        public IList<Range> ranges { get; } = new List<Range>();
    }
}
