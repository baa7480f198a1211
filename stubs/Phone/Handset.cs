// Stand-in for the device that hosts the app: it does what a platform project does at start
// (Xamarin.Forms' platform services, the device's storage, the server's address from SERVER_URL,
// new App(link)) and plays the screen: each time what the top page shows changes, it prints the
// page's class name and the texts of its visible Labels, Buttons and Pickers, and a WebView's address.
// The program and the tests start the app through Start alone.
using System;
using System.Collections.Generic;
using System.IO;
using Client;
using Client.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    public class Handset : IDisposable
    {
        public static readonly Rectangle Screen = new Rectangle(0, 0, 1280, 800);

        readonly TextWriter output;
        Page shownPage;
        string shown;

        Handset(TextWriter output)
        {
            this.output = output;
            Loop = new MainLoop();
        }

        public MainLoop Loop { get; }

        public App App { get; private set; }

        public NavigationPage Navigation => (NavigationPage)App.MainPage;

        /// <summary>
        /// Starts the app as the device does, opened with the deep link (or null), printing to output.
        /// </summary>
        public static Handset Start(string link, TextWriter output)
        {
            if (Environment.GetEnvironmentVariable("DEVICE_DIR") == null)
                Environment.SetEnvironmentVariable("DEVICE_DIR",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Client"));
            string server = Environment.GetEnvironmentVariable("SERVER_URL");
            if (server != null)
                RestService.baseUrl = server.TrimEnd('/') + "/";

            Handset handset = new Handset(output);
            Device.PlatformServices = new PlatformServices(handset.Loop);
            // A start in the same process gets a ticker on its own loop.
            Ticker.SetDefault(null);
            Device.Info = new ScreenInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IFileSystem, DeviceStorage>();
            DependencyService.Register<IBaseUrl, DeviceStorage>();

            handset.Loop.Idle += handset.Show;
            handset.Loop.Invoke(() => handset.App = new App(link));
            return handset;
        }

        /// <summary>
        /// Runs func on the main loop, as a user's touch would, and gives back its result.
        /// </summary>
        public T Invoke<T>(Func<T> func) => Loop.Invoke(func);

        public void Dispose() => Loop.Stop();

        void Show()
        {
            Page page = Navigation.CurrentPage;
            var lines = new List<string> { "== " + page.GetType().Name };
            Render(page, true, lines);
            if (page != shownPage)
            {
                page.Layout(Screen);
                shownPage = page;
            }
            string screen = string.Join(Environment.NewLine, lines);
            if (screen != shown)
            {
                shown = screen;
                lock (output)
                    output.WriteLine(screen);
            }
        }

        /// <summary>
        /// Gives each element its (missing) native view, as a renderer does, and reads the texts that show.
        /// </summary>
        static void Render(Element element, bool visible, List<string> lines)
        {
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
                visible = visible && visual.IsVisible;
            }
            if (visible)
            {
                switch (element)
                {
                    case Label label when !string.IsNullOrEmpty(label.Text):
                        lines.Add(label.Text);
                        break;
                    case Button button:
                        lines.Add("[" + button.Text + "]");
                        break;
                    case Picker picker:
                        lines.Add("<" + (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "") + ">");
                        break;
                    case Xamarin.Forms.WebView web when web.Source is UrlWebViewSource source:
                        lines.Add("web " + source.Url);
                        break;
                }
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
                Render(child, visible, lines);
        }
    }
}
