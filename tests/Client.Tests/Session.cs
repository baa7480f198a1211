using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Phone;
using Server;
using Client.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace Client.Tests
{
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }

    /// <summary>
    /// One test's world: a fresh DEVICE_DIR, the server stand-in in-process on a copy of its data,
    /// and the app started through the Phone's start path.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly string DeviceDir = Temp();
        public readonly string DataDir = Temp();
        public readonly StringWriter Screen = new StringWriter();
        public CourseServer Server;
        public Handset Phone;

        public Session()
        {
            Environment.SetEnvironmentVariable("DEVICE_DIR", DeviceDir);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "courses"), "*", SearchOption.AllDirectories)
                .Append(Path.Combine(AppContext.BaseDirectory, "data.json")))
            {
                string copy = Path.Combine(DataDir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Server = CourseServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", DataDir, "--Logging:LogLevel:Default=Warning" });
            Server.App.StartAsync().Wait();
            Environment.SetEnvironmentVariable("SERVER_URL", Server.App.Urls.First());
        }

        static string Temp() => Directory.CreateTempSubdirectory("client-tests").FullName;

        public Session Start(string link = null)
        {
            Phone?.Dispose();
            Phone = Handset.Start(link, Screen);
            return this;
        }

        public void StopServer() => Server.App.StopAsync().Wait();

        public T On<T>(Func<T> func) => Phone.Invoke(func);

        public void On(Action action) => Phone.Invoke(() => { action(); return true; });

        /// <summary>
        /// Waits, bounded, until the condition holds on the main loop, and gives back its value.
        /// </summary>
        public T Until<T>(Func<T> value, Func<T, bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T result = On(value);
                if (condition(result))
                    return result;
                // The screen is read only on a time-out, and under the lock that the Phone writes it under.
                if (DateTime.Now >= end)
                    lock (Screen)
                        Assert.Fail("Timed out; the screen was:\n" + Screen);
                Thread.Sleep(50);
            }
        }

        public T Top<T>() where T : Page => Until(() => Phone.Navigation.CurrentPage as T, page => page != null);

        public void Until(Func<bool> condition) => Until(condition, done => done);

        /// <summary>
        /// Chooses the domain, types the user and password and taps the login button, as a user does.
        /// </summary>
        public void SignIn(int domain, string username, string password)
        {
            LoginView login = Top<LoginView>();
            On(() =>
            {
                All<Picker>(login).Single().SelectedIndex = domain;
                Entry[] entries = All<Entry>(login).ToArray();
                entries[0].Text = username;
                entries[1].Text = password;
                All<ImageButton>(login).Single().SendClicked();
            });
        }

        /// <summary>
        /// The error that the login page shows, once shown; it is hidden again, so the next call waits for a new one.
        /// </summary>
        public string LoginError(LoginView login)
        {
            Label error = Until(() => Named<Label>(login, "LoginError"), label => label.IsVisible);
            On(() => error.IsVisible = false);
            return On(() => error.Text);
        }

        /// <summary>
        /// The buttons of the business lines, once loaded.
        /// </summary>
        public string[] Ranges()
        {
            BusinessLinesView page = Top<BusinessLinesView>();
            return Until(() => All<Button>(page).Select(b => b.Text).ToArray(), texts => texts.Length > 0);
        }

        public CourseView OpenRange(string description)
        {
            Ranges();
            BusinessLinesView page = Top<BusinessLinesView>();
            On(() => All<Button>(page).Single(b => b.Text == description).SendClicked());
            return Top<CourseView>();
        }

        public string RangeTitle()
        {
            CourseView page = Top<CourseView>();
            return On(() => Named<Label>(page, "RangeTitle").Text);
        }

        /// <summary>
        /// The CourseView that takes the place of page on top, once there.
        /// </summary>
        public CourseView Replaced(CourseView page) =>
            Until(() => Phone.Navigation.CurrentPage as CourseView, top => top != null && top != page);

        public PanelView Panel(CourseView page) => On(() => All<PanelView>(page).Single());

        public int Depth() => On(() => Phone.Navigation.Navigation.NavigationStack.Count);

        /// <summary>
        /// The titles of the course tiles that show.
        /// </summary>
        public string[] Tiles(CourseView page) =>
            On(() => All<CourseBox>(page).Where(box => box.IsVisible).Select(box => Named<Label>(box, "titleLabel").Text).ToArray());

        public void Tap(Element page, string name) => On(() => Named<ImageButton>(page, name).SendClicked());

        public void Back() => On(() => Phone.Navigation.PopAsync());

        public static IEnumerable<T> All<T>(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => All<T>(child))
                .Concat(element is T found ? new[] { found } : new T[0]);

        public static T Named<T>(Element element, string name) where T : Element =>
            (T)((Element)element).FindByName(name);

        public void Dispose()
        {
            Phone?.Dispose();
            Server.App.StopAsync().Wait();
            Server.App.DisposeAsync().AsTask().Wait();
        }
    }
}
