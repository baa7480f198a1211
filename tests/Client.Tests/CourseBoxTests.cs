/*
 * Drives the course tiles of the Trucks range through a Session, tapping their buttons and
 * checking tile icons, files under the device storage folder, the versions RealmService keeps and
 * the events the server records as tracked. Each test builds its own Session in a using block, and
 * most start with Trucks, which starts the app, signs in as mario and opens the range. Icons are
 * identified by comparing the shown image's bytes with the app assembly's embedded resources, so
 * assertions can name images such as "download" or "fleg". The last test calls
 * FileService.ExtractZipFile directly on an archive it builds, setting the private archivePath
 * field by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Client.Services;
using Client.Views;
using ICSharpCode.SharpZipLib.Zip;
using Xamarin.Forms;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// These tests change process-wide state such as Console.Out, RestService.baseUrl and the
    /// static stores. Putting them in the "App" collection with the other test classes makes xUnit
    /// run all of them one after another.
    /// </summary>
    [Collection("App")]
    public class CourseBoxTests
    {
        /// <summary>
        /// Copies everything from the stream's current position to its end into a new array. The
        /// stream itself is left open.
        /// </summary>
        static byte[] Bytes(Stream stream)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// The name of the image that the button shows, e.g. "fleg".
        /// </summary>
        static string Icon(Session session, CourseBox box, string button)
        {
            ImageSource source = session.On(() => Session.Named<ImageButton>(box, button).Source);
            // The cast throws if the button's source is not a StreamImageSource, and .Result
            // blocks until the stream is ready.
            byte[] shown = Bytes(((StreamImageSource)source).Stream(CancellationToken.None).Result);
            Assembly app = typeof(App).Assembly;
            // Single throws unless exactly one resource has the same bytes, so two identical
            // embedded images would make this fail. The name is split on dots and the fourth part
            // is returned, for example "fleg" from "a.b.c.fleg.png".
            return app.GetManifestResourceNames().Single(name => Bytes(app.GetManifestResourceStream(name)).SequenceEqual(shown)).Split('.')[3];
        }

        /// <summary>
        /// Single throws when no tile, or more than one tile, has the given course id.
        /// </summary>
        static CourseBox Box(Session session, CourseView page, string id) =>
            session.On(() => Session.All<CourseBox>(page).Single(box => box.course.id == id));

        /// <summary>
        /// Waiting for the tile's activity indicator to stop lets the assertions that follow see
        /// the finished download, open or delete.
        /// </summary>
        static void Tap(Session session, CourseBox box, string button = "imgBtn")
        {
            session.Tap(box, button);
            session.Until(() => !Session.Named<ActivityIndicator>(box, "activity").IsRunning);
        }

        /// <summary>
        /// Tracked entries read as user, course, language and action, for example "mario C1 en
        /// DOWNLOAD".
        /// </summary>
        static void Tracked(Session session, string track) => session.Until(() => session.Server.Tracked.Contains(track));

        /// <summary>
        /// Signs in through the first login option (index 0), then returns the Trucks range page.
        /// </summary>
        static CourseView Trucks(Session session)
        {
            session.Start();
            session.SignIn(0, "mario", "mario1");
            return session.OpenRange("Trucks");
        }

        /// <summary>
        /// With an empty folder name this gives the storage folder itself, which some tests use as
        /// a base URI or to check that it is empty.
        /// </summary>
        string Storage(Session session, string folder) => Path.Combine(session.DeviceDir, "storage", folder);

        [Fact]
        public void TileShowsTheChosenLanguage()
        {
            using (Session session = new Session())
            {
                CourseView page = Trucks(session);
                CourseBox engine = Box(session, page, "C1");
                // A fresh tile shows the English title, and English is selected in its language
                // picker.
                Assert.Equal(new[] { "Engine basics", "en" }, session.On(() => new[] { Session.Named<Label>(engine, "titleLabel").Text, Session.Named<Picker>(engine, "selection").SelectedItem.ToString() }));
                Assert.Equal(new[] { "en", "it" }, session.On(() => Session.Named<Picker>(engine, "selection").Items.ToArray()));
                // C1 has its private marker hidden and C2 has it shown.
                Assert.False(session.On(() => Session.Named<Image>(engine, "imgPrivate").IsVisible));
                Assert.True(session.On(() => Session.Named<Image>(Box(session, page, "C2"), "imgPrivate").IsVisible));
                Assert.NotNull(session.On(() => Session.Named<ImageButton>(engine, "imgBtn").Source));

                // The first tap downloads English, so the download button switches to the "fleg"
                // icon.
                Tap(session, engine);
                Assert.Equal("fleg", Icon(session, engine, "imgBtnDld"));
                // Index 1 is Italian, which has not been downloaded: the title is translated and
                // the icon goes back to "download".
                session.On(() => Session.Named<Picker>(engine, "selection").SelectedIndex = 1);
                Assert.Equal("Motore: le basi", session.On(() => Session.Named<Label>(engine, "titleLabel").Text));
                Assert.Equal("download", Icon(session, engine, "imgBtnDld"));
            }
        }

        [Fact]
        public void DownloadExtractsTheLanguageAndTracksIt()
        {
            using (Session session = new Session())
            {
                CourseBox engine = Box(session, Trucks(session), "C1");
                Assert.Equal("download", Icon(session, engine, "imgBtnDld"));
                Tap(session, engine);

                // The archive is extracted to a folder named course_language, and the zip is
                // deleted once extraction ends.
                Assert.True(File.Exists(Path.Combine(Storage(session, "C1_en"), "css", "style.css")));
                Assert.False(File.Exists(Storage(session, "C1_en.zip")));
                // The version stored for English matches the version on the server.
                Assert.Equal(1, RealmService.getVersion("en").version);
                Assert.Equal("fleg", Icon(session, engine, "imgBtnDld"));
                Tracked(session, "mario C1 en DOWNLOAD");
            }
        }

        [Fact]
        public void DownloadedCoursesOpenByTheirType()
        {
            // The Launcher stub prints "open <path>" to the console, so the real writer is saved
            // here to be restored later.
            TextWriter console = Console.Out;
            StringWriter launched = new StringWriter();
            using (Session session = new Session())
            {
                CourseView page = Trucks(session);
                CourseBox engine = Box(session, page, "C1"), manual = Box(session, page, "C3"), safety = Box(session, page, "C2");
                // The first tap downloads the course and the second one opens it in the app's
                // WebView.
                Tap(session, engine);
                Tap(session, engine);
                Client.Views.WebView web = session.Top<Client.Views.WebView>();
                // The file URI of the storage folder, without a trailing slash, is what the
                // course's index URL is built from.
                string baseUrl = new Uri(Storage(session, "")).AbsoluteUri.TrimEnd('/');
                // The query string adds playsinline=1 and the signed-in user's username, name and
                // surname.
                Assert.Equal(baseUrl + "/C1_en/index.html?playsinline=1&username=mario&name=Mario&surname=Rossi",
                    session.On(() => ((UrlWebViewSource)Session.Named<HybridWebView>(web, "webView").Source).Url));
                Tracked(session, "mario C1 en CLICK_C");
                session.Back();

                Tap(session, manual);
                // Output is redirected only around the opening tap. Restoring it in finally keeps
                // later output from landing in this StringWriter if the tap throws.
                Console.SetOut(launched);
                try { Tap(session, manual); }
                finally { Console.SetOut(console); }
                Assert.Contains("open " + Path.Combine(Storage(session, "C3_en"), "manual.pdf"), launched.ToString());
                Tracked(session, "mario C3 en CLICK_O");

                // C2 needs no download: a single tap opens its web address.
                Tap(session, safety);
                web = session.Top<Client.Views.WebView>();
                Assert.Equal("https://training.example/road-safety", session.On(() => Session.Named<HybridWebView>(web, "webView").Uri));
                Tracked(session, "mario C2 en CLICK_U");
                session.Back();

                // Offline, a web course opens nothing.
                session.StopServer();
                Tap(session, safety);
                // The range page stays on top, so no WebView was pushed.
                Assert.Same(page, session.On(() => session.Phone.Navigation.CurrentPage));
            }
        }

        [Fact]
        public void NewerVersionOnTheServerIsUpdated()
        {
            using (Session session = new Session())
            {
                CourseView page = Trucks(session);
                Tap(session, Box(session, page, "C1"));
                // Edits the server's data to raise C1's version from 1 to 2. Replace needs the
                // exact text, so if the data changes shape nothing is replaced and the update
                // button never shows.
                string data = Path.Combine(session.DataDir, "data.json");
                File.WriteAllText(data, File.ReadAllText(data).Replace(
                    "\"title\": \"Engine basics\", \"index\": \"index.html\", \"version\": 1", "\"title\": \"Engine basics\", \"index\": \"index.html\", \"version\": 2"));

                // Refresh rebuilds the page, so the tile has to be looked up again on the page
                // that replaced it.
                session.Tap(session.Panel(page), "imgRefresh");
                CourseView rebuilt = session.Replaced(page);
                CourseBox engine = Box(session, rebuilt, "C1");
                Assert.True(session.On(() => Session.Named<ImageButton>(engine, "imgBtnUpdate").IsVisible));

                // Updating downloads the new version, stores 2 for English and hides the update
                // button.
                Tap(session, engine, "imgBtnUpdate");
                Assert.Equal(2, RealmService.getVersion("en").version);
                Assert.False(session.On(() => Session.Named<ImageButton>(engine, "imgBtnUpdate").IsVisible));
            }
        }

        [Fact]
        public void EditModeDeletesDownloadedCourses()
        {
            using (Session session = new Session())
            {
                CourseView page = Trucks(session);
                CourseBox engine = Box(session, page, "C1"), electric = Box(session, page, "C4");
                Tap(session, engine);
                Tap(session, electric);
                PanelView panel = session.Panel(page);

                // Subscribing before edit mode turns on means the shake is caught, seen as a
                // TranslationX change away from zero.
                bool shaken = false;
                session.On(() => engine.PropertyChanged += (sender, e) => shaken |= e.PropertyName == "TranslationX" && engine.TranslationX != 0);
                session.Tap(panel, "imgEdit");
                // In edit mode, downloaded tiles show the "cestino" icon, while a tile that was
                // not downloaded keeps "download".
                Assert.Equal("cestino", Icon(session, engine, "imgBtnDld"));
                Assert.Equal("cestino", Icon(session, electric, "imgBtnDld"));
                Assert.Equal("download", Icon(session, Box(session, page, "C3"), "imgBtnDld"));
                session.Until(() => shaken);

                // In edit mode the same button deletes the course's folder and records a DELETE
                // event.
                Tap(session, engine, "imgBtnDld");
                Assert.False(Directory.Exists(Storage(session, "C1_en")));
                Assert.Equal("download", Icon(session, engine, "imgBtnDld"));
                Tracked(session, "mario C1 en DELETE");

                // Leaving edit mode puts the download command back on tiles that are still
                // downloaded.
                session.Tap(panel, "imgEdit");
                Assert.Equal("fleg", Icon(session, electric, "imgBtnDld"));
                Assert.Equal("Download", session.On(() => Session.Named<ImageButton>(electric, "imgBtnDld").CommandParameter));
            }
        }

        [Fact]
        public void FailedDownloadLeavesTheTileUsable()
        {
            using (Session session = new Session())
            {
                CourseView page = Trucks(session);
                CourseBox electric = Box(session, page, "C4");
                // The server has no files for German.
                session.On(() => Session.Named<Picker>(electric, "selection").SelectedIndex = 1);
                Tap(session, electric);
                Assert.Equal("download", Icon(session, electric, "imgBtnDld"));
                // The failed download leaves nothing behind in storage, not even a partial
                // archive.
                Assert.Empty(Directory.GetFileSystemEntries(Storage(session, "")));
                Assert.Null(RealmService.getVersion("de"));

                // Index 0 is a language the server has, so the tile still works after the failure.
                session.On(() => Session.Named<Picker>(electric, "selection").SelectedIndex = 0);
                Tap(session, electric);
                Assert.Equal("fleg", Icon(session, electric, "imgBtnDld"));

                // With the server stopped, the tap leaves the tile as it was and creates no
                // folder.
                session.StopServer();
                CourseBox engine = Box(session, page, "C1");
                Tap(session, engine);
                Assert.Equal("download", Icon(session, engine, "imgBtnDld"));
                Assert.False(Directory.Exists(Storage(session, "C1_en")));

                // The connection breaks during the body: the progress stops with the download.
                TcpListener broken = new TcpListener(IPAddress.Loopback, 0);
                broken.Start();
                Task.Run(() =>
                {
                    using (TcpClient client = broken.AcceptTcpClient())
                    {
                        client.GetStream().Read(new byte[4096], 0, 4096);
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\n0123456789");
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                });
                RestService.baseUrl = "http://" + broken.LocalEndpoint + "/";
                Tap(session, engine);
                Label progress = session.On(() => Session.Named<Label>(engine, "progressDownload"));
                Thread.Sleep(100);
                // Progress is cleared after the failure and must stay empty, which shows that no
                // progress updates come after the download stops.
                session.On(() => progress.Text = "");
                Thread.Sleep(100);
                Assert.Equal("", session.On(() => progress.Text));
                broken.Stop();
            }
        }

        [Fact]
        public void ZipEntryLeavingTheOutputFolderIsSkipped()
        {
            using (Session session = new Session())
            {
                string zip = Path.Combine(session.DeviceDir, "course.zip");
                using (ZipOutputStream stream = new ZipOutputStream(File.Create(zip)))
                {
                    // "../outside.txt" would land in DeviceDir, the parent of the output folder,
                    // while the second entry stays inside it.
                    foreach (string entry in new[] { "../outside.txt", "inside/page.html" })
                    {
                        stream.PutNextEntry(new ZipEntry(entry));
                        stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    }
                }
                FileService fileService = new FileService();
                // ExtractZipFile reads the archive path from this private field, so the test sets
                // it directly instead of downloading.
                typeof(FileService).GetField("archivePath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(fileService, zip);
                fileService.ExtractZipFile(null, Path.Combine(session.DeviceDir, "out"));

                Assert.True(File.Exists(Path.Combine(session.DeviceDir, "out", "inside", "page.html")));
                Assert.False(File.Exists(Path.Combine(session.DeviceDir, "outside.txt")));
                // The archive is deleted after extraction even though one of its entries was
                // skipped.
                Assert.False(File.Exists(zip));
            }
        }
    }
}
