using Realms;

namespace Client.Model
{
    /// <summary>
    /// Immagine del corso: title holds it as "data:image/png;base64,..."
    /// </summary>
    public class CourseImage : RealmObject
    {
        public string title { get; set; }
    }
}
