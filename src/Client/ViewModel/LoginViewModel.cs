/*
 * Holds the login form's domain, username and password for data binding, and raises
 * PropertyChanged with the property's name only when a value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Client.ViewModel
{
    public class LoginViewModel : INotifyPropertyChanged
    {
        string domain, username, password;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Domain { get => domain; set => Set(ref domain, value); }
        public string Username { get => username; set => Set(ref username, value); }
        public string Password { get => password; set => Set(ref password, value); }

        /// <summary>
        /// CallerMemberName fills name with the calling property, e.g. "Username", so setters pass
        /// no string.
        /// </summary>
        void Set(ref string field, string value, [CallerMemberName] string name = null)
        {
            if (field == value)
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
