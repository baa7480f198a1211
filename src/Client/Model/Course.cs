using System.Collections.Generic;
using Realms;

namespace Client.Model
{
    /// <summary>
    /// Corso: type is "Corso html", "Url" or the kind of file that the language's index names
    /// </summary>
    public class Course : RealmObject
    {
        public string id { get; set; }
        public string title { get; set; }
        public string type { get; set; }
        public string isPublic { get; set; }
        public int order { get; set; }
        public CourseImage image { get; set; }
        public IList<Language> languages { get; } = new List<Language>();
        public IList<string> categories { get; } = new List<string>();
    }
}
