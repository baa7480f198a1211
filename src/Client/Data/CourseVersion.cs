using Realms;

namespace Client.Data
{
    /// <summary>
    /// Versione memorizzata di una lingua scaricata
    /// </summary>
    public class CourseVersion : RealmObject
    {
        [PrimaryKey]
        public string code { get; set; }
        public int version { get; set; }
    }
}
