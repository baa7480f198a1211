using Realms;

namespace Client.Model
{
    /// <summary>
    /// Lingua del corso: id is "course id_code", the folder it is extracted into; link names its zip
    /// </summary>
    public class Language : RealmObject
    {
        public string id { get; set; }
        public string code { get; set; }
        public string title { get; set; }
        public string index { get; set; }
        public string link { get; set; }
        public int version { get; set; }
    }
}
