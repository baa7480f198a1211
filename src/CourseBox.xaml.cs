using System;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Reflection;

using System.IO.Compression;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Client.Model;
using Client.Services;
using Xamarin.Essentials;

namespace Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourseBox : ContentView
    {
        /// <summary>
        /// Corso
        /// </summary>
        public Course course { get; set; }
        /// <summary>
        /// Holds the code of the picker's current item and is refreshed by imgBtnDldSourceUpdate.
        /// </summary>
        public string languageSelected;

        /// <summary>
        /// Costruttore della classe CourseBox
        /// </summary>
        public CourseBox()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Costruttore della classe CourseBox
        /// </summary>
        /// <param name="course_"> Corso </param>
        public CourseBox(Course course_) : this()
        {
            // The course must be assigned before SetBoxShape, which reads it. The parameterless
            // constructor leaves it null.
            this.course = course_;
            this.SetBoxShape();

        }

        /// <summary>
        /// Impostazione del corso 
        /// </summary>
        private void SetBoxShape()
        {
            this.titleLabel.Text = this.course.title;
            // The picker items are built from languages in the same order, so SelectedIndex is
            // used directly as an index into course.languages throughout this class.
            this.selection.ItemsSource = course.languages.Select(c => c.code).ToList();
            // Setting the index raises SelectedIndexChanged, which runs
            // selection_SelectedIndexChanged before the lines below. An empty languages list makes
            // the indexing that follows throw.
            this.selection.SelectedIndex = 0;
            // Overwrites the course title set above with the title of the first language.
            this.titleLabel.Text = course.languages[selection.SelectedIndex].title;

            // The first 22 characters are skipped before decoding, so the image title must hold a
            // prefix of at least that length followed by valid base64; otherwise Substring or
            // FromBase64String throws and the constructor fails.
            byte[] imageBase64Data = Convert.FromBase64String(course.image.title.Substring(22));
            Stream stream = new MemoryStream(imageBase64Data);

            imgBtn.Source = ImageSource.FromStream(() => { return stream; });

            imgBtnDldSourceUpdate();

            // Both buttons share one handler, which reads CommandParameter to decide between
            // deleting and opening or downloading.
            this.imgBtn.Clicked += OnClick;
            this.imgBtnDld.Clicked += OnClick;

            imgBtnUpdateVisibility();
            imgPrivatePublicVisibility();

        }

        /// <summary>
        /// Metodo di tracking
        /// </summary>
        /// <param name="course_id"> id del corso</param>
        /// <param name="lang"> lingua del corso scelta</param>
        /// <param name="action"> nome dello stimolo</param>
        private async void Track(string course_id, string lang, string action)
        {
            //controllo la presenza di internet, se è presente posso inviare una chiamata di tracking
            if (await RestService.isOnline())
            {
                await RestService.TrackResourceUrl(Preferences.Get("username", null), course_id, lang, action);

            }
        }

        /// <summary>
        /// Metodo associato al listner dei pulsanti 
        /// </summary>
        /// <param name="sender">Oggetto passato</param>
        /// <param name="e"> Argomenti</param>
        private async void OnClick(Object sender, EventArgs e)
        {
            // Every path through this handler calls toggleActivityIndicator a second time, at the
            // end of the try or in the catch, to keep the pair balanced.
            try
            {
                //viene mostrata l indicazione di caricamento 
                toggleActivityIndicator();
                //viene scelta la lingua dal vettore delle lingue
                Language language = course.languages.Where(c => c.code == selection.SelectedItem.ToString()).FirstOrDefault();

                //ritorna la memorizzazione locale
                string storageFolder = DependencyService.Get<IFileSystem>().GetExternalStorage();
                //il path locale di salvataggio è x localStorage\course.id_language.code
                string outputPath = storageFolder + Path.DirectorySeparatorChar + this.course.id + "_" + language.code;

                //se la cartella esiste  ed il bottone ha come comando il delete eseguo una rimozione della cartella 
                if (((ImageButton)sender).CommandParameter.ToString() == "Delete" && Directory.Exists(outputPath))
                {
                    DirectoryInfo directory = new DirectoryInfo(outputPath);
                    foreach (FileInfo file in directory.GetFiles()) file.Delete();
                    // Subfolders are deleted recursively after the files, so the non-recursive
                    // Directory.Delete below finds the folder empty; it would throw otherwise.
                    foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
                    Directory.Delete(outputPath);
                    ((ImageButton)sender).Source = ImageSource.FromResource("Client.Assets.img.download.png", typeof(CourseBox).GetTypeInfo().Assembly);

                    // Track is async void and is not awaited, so tracking runs after the handler
                    // moves on and its failures are not seen here.
                    Track(this.course.id, language.code, "DELETE");
                }
                else // apertura del corso
                {
                    //se il corso non esiste devo scaricarlo
                    if ((this.course.type == "Url") || (FileService.LanguageExist(language)))
                    {
                        //path del file index del corso
                        string indexPath = outputPath + Path.DirectorySeparatorChar + language.index;

                        //in base al tipo di corso eseguo diverse tipologie di apertura 
                        switch (this.course.type)
                        {
                            case "Corso html":
                                //apro il corso dalla cartella locale se esiste
                                if (File.Exists(indexPath))
                                {
                                    // A missing preference returns null, which concatenates as an
                                    // empty string, e.g. username "u1" with no name gives
                                    // "?playsinline=1&username=u1&name=&surname=".
                                    string fields = "?playsinline=1&username=" + Preferences.Get("username", null) +
                                             "&name=" + Preferences.Get("name", null) + "&surname=" + Preferences.Get("surname", null);

                                    //in caso di dispotivo mobile utilizzo il link locale
                                    switch (Xamarin.Essentials.DeviceInfo.Platform.ToString())
                                    {
                                        case "Android":
                                        case "iOS":
                                            Uri uriVideLocale = new Uri(indexPath + fields);
                                            await Navigation.PushAsync(new Views.WebView(uriVideLocale));
                                            break;
                                        // Platforms other than Android and iOS get the course
                                        // folder name and the index page with its query separately
                                        // instead of a full path.
                                        default:
                                            //in caso di dispositivo PC passo la cartella del corso e la pagina indice
                                            string path = language.index + fields;
                                            await Navigation.PushAsync(new Views.WebView(course.id + "_" + language.code, path));
                                            break;
                                    }

                                    Track(this.course.id, language.code, "CLICK_C");
                                }
                                break;
                            // For this type, language.index holds the web address. When offline,
                            // nothing opens and nothing is tracked.
                            case "Url":
                                //apro l url con la webview di default del dispositivo
                                if (await RestService.isOnline())
                                {
                                    Uri uri = new Uri(language.index);
                                    await Navigation.PushAsync(new Views.WebView(uri));

                                    Track(this.course.id, language.code, "CLICK_U");
                                }

                                break;
                            // Any other course type is handed to the device's default app for the
                            // index file.
                            default:
                                //apro il file index con l'applicazione predefinita del dispositivo
                                if (File.Exists(indexPath))
                                {
                                    await Launcher.OpenAsync(new OpenFileRequest
                                    {
                                        File = new ReadOnlyFile(indexPath)
                                    });
                                    Track(this.course.id, language.code, "CLICK_O");
                                }
                                break;
                        }

                    }
                    else // se il corso non è presente scarico il corso nel path outputPath
                    {
                        // Only the download icon is refreshed after a download; the update button
                        // is not re-evaluated on this path.
                        await Download(language, outputPath);
                        imgBtnDldSourceUpdate();
                    }

                }

                toggleActivityIndicator();

            }
            catch (Exception er)
            {
                // Errors are written to the console only, and the indicator is toggled back so the
                // card does not stay busy.
                Console.Out.Write(er.Message);
                toggleActivityIndicator();
            }
        }

        /// <summary>
        /// Metodo che scarica il corso
        /// </summary>
        /// <param name="language">valore della lingua</param>
        /// <param name="outputPath">cartella del dispositivo dove verrà scaricato il corso</param>
        /// <returns></returns>
        private async Task<bool> Download(Language language, string outputPath)
        {
            try
            {
                // Returns true only when the download succeeds and extraction and version saving
                // complete; any exception yields false.
                FileService fileService = new FileService();
                //inizio dello scaricamento
                if (await fileService.Download(RestService.baseUrl + "PRODNEW/" + language.link, progressDownload))
                {
                    //esecuzione dell inflaggio del file zip
                    fileService.ExtractZipFile(null, outputPath);

                    //setto la versione del corso nel database
                    RealmService.setVersion(language.code, language.version);

                    // Tracking is sent only after a successful download.
                    Track(this.course.id, language.code, "DOWNLOAD");
                    return true;
                }

            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Listner utilizzato per l indicazione della lingua del corso 
        /// </summary>
        /// <param name="sender"> oggetto passato</param>
        /// <param name="e"> argomenti per la selezione</param>
        private void selection_SelectedIndexChanged(Object sender, EventArgs e)
        {
            this.titleLabel.Text = course.languages[selection.SelectedIndex].title;

            imgBtnDldSourceUpdate();

        }

        /// <summary>
        /// Listner del pulsante di aggiornamento della lingua 
        /// </summary>
        /// <param name="sender"> Oggetto passato </param>
        /// <param name="e"> Argomenti </param>
        private async void updateLanguage(Object sender, EventArgs e)
        {
            toggleActivityIndicator();

            Language language = course.languages.Where(c => c.code == selection.SelectedItem.ToString()).FirstOrDefault();

            string storageFolder = DependencyService.Get<IFileSystem>().GetExternalStorage();
            string outputPath = storageFolder + Path.DirectorySeparatorChar + this.course.id + "_" + language.code;


            // Download catches its own exceptions, so this handler always reaches the closing
            // toggle.
            if (await Download(language, outputPath)) //se il corso è stato scaricato non effettuo nessuna operazione e posso aprire il corso 
            {
                this.imgBtnUpdateVisibility();
                this.imgPrivatePublicVisibility();
            }

            toggleActivityIndicator();
        }


        /// <summary>
        /// Metodo richiamato in fase di cambio di lingua o di scaricamento del corso 
        /// che aggiorna l'immagine del pulsante di download
        /// </summary>
        private void imgBtnDldSourceUpdate()
        {
            //cambio immagine bottone di download sopra il box se il corso non è stato istanziato
            this.imgBtnDld.Source = (FileService.LanguageExist(this.course.languages[selection.SelectedIndex]) ? ImageSource.FromResource("Client.Assets.img.fleg.png", typeof(CourseBox).GetTypeInfo().Assembly) : ImageSource.FromResource("Client.Assets.img.download.png", typeof(CourseBox).GetTypeInfo().Assembly));

            //definisco la lingua selezionata attraverso la listview 
            languageSelected = selection.SelectedItem.ToString();

        }


        /// <summary>
        ///  Metodo richiamato al cambio di lingua o dopo il download del corso, controlla se il bottone di update lingua è presente o meno
        /// </summary>
        private void imgBtnUpdateVisibility()
        {
            //variabile utilizzata per la visibilità del pulsante con il controllo della versione del corso
            bool languageExist = FileService.LanguageExist(course.languages[selection.SelectedIndex]);

            //se esiste il corso installato, necessaria perchè potrebbe nn esistere la versione nel database del corso, quindi inserisco questa nel realm
            if (languageExist && RealmService.getVersion(course.languages[selection.SelectedIndex].code) == null)
            {
                // Seeds the stored version for a language whose files exist but which has no
                // stored record, so the comparison below has a value to read.
                RealmService.setVersion(course.languages[selection.SelectedIndex].code, course.languages[selection.SelectedIndex].version);
            }
            var versionCourse = RealmService.getVersion(course.languages[selection.SelectedIndex].code);

            // The && short-circuits when the language is not installed, so a missing stored
            // version is never read. For example, stored 2 against catalog 3 shows the button.
            this.imgBtnUpdate.IsVisible = languageExist && versionCourse.version < course.languages[selection.SelectedIndex].version;
        }

        /// <summary>
        ///  Gestisce la visione dell immagine se il corso è pubblico o privato
        /// </summary>
        private void imgPrivatePublicVisibility()
        {
            // isPublic is compared as a string, and only "0" shows the private icon.
            this.imgPrivate.IsVisible = (this.course.isPublic == "0");
        }

        /// <summary>
        /// Gestione dell activity indicator che indica lo stato di avanzamento del file 
        /// </summary>
        private void toggleActivityIndicator()
        {
            // Each flag is inverted rather than set, so calls must come in pairs; an unpaired call
            // leaves the overlay shown when idle or hidden while working.
            this.activity.IsEnabled = !this.activity.IsEnabled;
            this.activity.IsRunning = !this.activity.IsRunning;
            this.activity.IsVisible = !this.activity.IsVisible;
        }
    }
}
