/*
 * Downloads a file over HTTP into a per-platform storage folder and can then unzip it into a
 * target folder. While the download runs, a timer polls the size of the growing file and shows a
 * percentage on a label. Download sets the archive path, expected length, timer and label; the
 * timer callback and ExtractZipFile read them. ExtractZipFile therefore needs a prior successful
 * Download on the same instance. It skips zip entries that would land outside the output folder
 * and deletes the archive once every entry is written.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Client.Services
{
    class FileService
    {
        /// <summary>
        /// Expected byte count, taken from the Content-Length header; it stays null when the server
        /// sends no length.
        /// </summary>
        private long? responseLenght = 0;
        private string archivePath;
        private System.Timers.Timer aTimer;

        /// <summary>
        /// Set on each Download call and also used by the timer callback, so one instance drives
        /// one label at a time.
        /// </summary>
        private Label currentProgressionLabel;
        

        public async Task<bool> Download(string url, Label progressionLabel)
        {
            try
            {
                currentProgressionLabel = progressionLabel;

                // extraction du nom de l'archive
                string fileName = Path.GetFileName(url);

                // on ajoute le nom de l'archive au chemind e téléchargement
                switch (DeviceInfo.Platform.ToString())
                {
                    case "Android":
                        archivePath = Path.Combine(DependencyService.Get<IFileSystem>().GetExternalStorage(), fileName);
                        break;
                    case "iOS":
                        archivePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
                        break;
                    default:
                        archivePath = Path.Combine(DependencyService.Get<IFileSystem>().GetExternalStorage(), fileName);
                        break;
                }

                // si le fichier existe déjà on le supprime
                if (File.Exists(archivePath))
                {
                    File.Delete(archivePath);
                }

                
                Uri uri = new Uri(url);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
                // straight to disk. That is what lets the timer see the file grow.
                using (var response = await RestService.getHttpClient(uri, true).GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var streamToReadFrom = await response.Content.ReadAsStreamAsync())
                    {
                        using (var streamToWriteTo = File.Open(archivePath, FileMode.Create))
                        {
                            responseLenght = response.Content.Headers.ContentLength;
                            // The label can only be changed on the UI thread, so the change is
                            // queued there.
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                currentProgressionLabel.IsVisible = true;
                                currentProgressionLabel.Text = "0%";
                            });
                            // Fires every 5 ms on a thread-pool thread and is started just before
                            // the copy, so progress is polled while CopyToAsync writes.
                            aTimer = new System.Timers.Timer(5);

                            // Hook up the Elapsed event for the timer. 
                            aTimer.Elapsed += OnTimedEvent;
                            aTimer.AutoReset = true;
                            aTimer.Enabled = true;
                            await streamToReadFrom.CopyToAsync(streamToWriteTo);
                        }
                    }
                }
                // The method can return before the timer's next tick has seen the full size, so
                // the label may hide slightly later.
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error downlaod file: " + url);
                // Any failure, including a bad url or network error, returns false; a partial file
                // may remain at archivePath, so the progress timer is stopped here.
                aTimer?.Dispose();
                return false;
            }
        }


        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            long currentSize = 0;
            try
            {
                // Throws if the file is gone, which sends control to the catch that stops the
                // timer.
                File.GetAttributes(archivePath);
                if (File.Exists(archivePath))
                {
                    currentSize = new FileInfo(archivePath).Length;
                    // Integer arithmetic truncates the result: 250 bytes of 1000 gives 25000 /
                    // 1000 = 25. A null or zero length makes the cast or the division throw, and
                    // the catch stops the timer.
                    decimal fileSize = currentSize * 100 / (long)responseLenght;
                    int perc = int.Parse(Math.Truncate(fileSize).ToString());
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        currentProgressionLabel.Text = perc.ToString() + "%";
                    });
                    // Once the file on disk has reached the advertised length, the label is hidden
                    // and the timer is torn down.
                    if (currentSize >= responseLenght)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            currentProgressionLabel.IsVisible = false;
                        });
                        aTimer.Enabled = false;
                        aTimer.Stop();
                        aTimer.Dispose();
                    }
                }
            }
            catch
            {
                if (aTimer != null)
                {
                    aTimer.Enabled = false;
                    aTimer.Stop();
                    aTimer.Dispose();
                }
            }
        }



		public void ExtractZipFile(string password, string outFolder)
        {
            using (Stream inStream = File.OpenRead(archivePath))
            {
                //passing archivePath we give the zip file stream to the unzipper
                using (ZipFile zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(inStream))
                {
                    // With a null or empty password, no password is set on the archive.
                    if (!string.IsNullOrEmpty(password))
                    {
                        zipFile.Password = password;
                    }
                    foreach (ZipEntry zipEntry in zipFile)
                    {
                        string entryFullPath = GetEntryPath(outFolder, zipEntry.Name);
                        // GetEntryPath returns null for entries that resolve outside outFolder;
                        // those entries are skipped.
                        if (entryFullPath == null)
                        {
                            continue;
                        }
                        if (!zipEntry.IsFile)
                        {
                            // A directory entry such as "dir/" resolves to a path ending in a
                            // separator, and GetDirectoryName turns that into the folder itself.
                            string outFolderForFile = Path.GetDirectoryName(entryFullPath);
                            Directory.CreateDirectory(outFolderForFile);
                            continue;
                        }
                        string fileNameFullPath = entryFullPath;
                        Directory.CreateDirectory(Path.GetDirectoryName(fileNameFullPath));

                        byte[] buffer = new byte[4096];
                        using (Stream zipStream = zipFile.GetInputStream(zipEntry))
                        using (Stream fsOutput = File.Create(fileNameFullPath))
                        {
                            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipStream, fsOutput, buffer);
                        }
                    }
                }
            }
            // This is reached only if every entry was extracted; an exception leaves the archive
            // in place.
            File.Delete(archivePath);
        }

        private static string GetEntryPath(string outFolder, string entryName)
        {
            // Combining with "." and calling GetFullPath normalises outFolder, and a null
            // outFolder becomes the current directory.
            string basePath = Path.GetFullPath(Path.Combine(outFolder ?? string.Empty, "."));
            // The trailing separator stops a sibling folder from passing the prefix test. For
            // example, with base "/data/out/", the path "/data/outside/x" is rejected.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            // Entry names containing ".." are resolved here. For example, "../x.txt" under
            // "/data/out/" becomes "/data/x.txt", fails the StartsWith check and yields null.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                return null;
            }
            return fullPath;
        }

        public static bool LanguageExist(Model.Language language)
        {
            // Looks for a folder named after the language id under external storage, on every
            // platform.
            return Directory.Exists(Path.Combine(DependencyService.Get<IFileSystem>().GetExternalStorage(), language.id));
        }
    }
}
