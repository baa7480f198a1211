// Stand-in for a Xamarin.Forms platform (Android, iOS, UWP), none of which runs here: the services
// that Xamarin.Forms asks of its platform, with work, animations and timers run on the main loop.
// There is no renderer: every native view measures the same.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    class PlatformServices : IPlatformServices
    {
        readonly MainLoop loop;

        public PlatformServices(MainLoop loop)
        {
            this.loop = loop;
        }

        public bool IsInvokeRequired => !loop.IsMainThread;

        public string RuntimePlatform => Device.UWP;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);

        public Ticker CreateTicker() => new LoopTicker(loop);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size == NamedSize.Large || size == NamedSize.Title || size == NamedSize.Header ? 22 : 14;

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            new HttpClient().GetStreamAsync(uri);

        public IIsolatedStorageFile GetUserStoreForApplication() =>
            throw new NotSupportedException("The phone keeps no isolated storage.");

        public void OpenUriAction(Uri uri) => Console.WriteLine("open " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => loop.Post(__ =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }, null), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => loop.Stop();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(Math.Min(100, widthConstraint), Math.Min(30, heightConstraint)));

        /// <summary>
        /// The display's refresh: while animations run, a signal every 16 ms on the main loop.
        /// </summary>
        class LoopTicker : Ticker
        {
            readonly MainLoop loop;
            readonly Timer timer;

            public LoopTicker(MainLoop loop)
            {
                this.loop = loop;
                timer = new Timer(_ => loop.Post(__ => SendSignals(), null));
            }

            protected override void EnableTimer() => timer.Change(0, 16);

            protected override void DisableTimer() => timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    /// <summary>
    /// The device's screen.
    /// </summary>
    class ScreenInfo : Xamarin.Forms.Internals.DeviceInfo
    {
        public override Size PixelScreenSize => Handset.Screen.Size;

        public override Size ScaledScreenSize => Handset.Screen.Size;

        public override double ScalingFactor => 1;
    }

    /// <summary>
    /// The platform's system resources (Application asks for them): none here.
    /// </summary>
    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
