/*
 * Checks the range page: the order of its tiles, how the category pickers narrow them, the sliding
 * panel with its refresh, and the admin's market list. Each test starts its own Session and signs
 * in before opening a range. Several tests stop the server or edit its data.json partway through
 * to check that the page falls back to what was stored earlier. After a refresh or a market
 * change, the test goes on with the page returned by session.Replaced, and compares session.Depth
 * before and after to check that rebuilds do not stack pages.
 */
using System.IO;
using System.Linq;
using Client.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// This class shares the "App" collection, so it never runs alongside the other test classes.
    /// </summary>
    [Collection("App")]
    public class CourseViewTests
    {
        /// <summary>
        /// Returns the item texts of the named picker on the page.
        /// </summary>
        static string[] Items(Session session, CourseView page, string picker) =>
            session.On(() => Session.Named<Picker>(page, picker).Items.ToArray());

        [Fact]
        public void RangeShowsItsCoursesInOrderAndStoredRangesShowOffline()
        {
            // Start returns the session, so it can be created and started inside the using
            // statement.
            using (Session session = new Session().Start())
            {
                session.SignIn(0, "mario", "mario1");
                CourseView page = session.OpenRange("Trucks");
                Assert.Equal("Trucks", session.RangeTitle());
                // The expected tiles are in display order, which is not alphabetical.
                Assert.Equal(new[] { "Road safety", "Engine basics", "Euro 6 manual", "Electric drive" }, session.Tiles(page));

                // Home, with the server stopped: the business lines stored before.
                session.StopServer();
                session.Tap(session.Panel(page), "imgBusiness");
                // The business lines stored at sign-in still show offline, with two pages on the
                // navigation stack.
                Assert.Equal(new[] { "Trucks", "Buses" }, session.Ranges());
                Assert.Equal(2, session.Depth());
            }
        }

        [Fact]
        public void CategoryPickersNarrowTheTilesAndAllShowsThemAgain()
        {
            using (Session session = new Session().Start())
            {
                session.SignIn(0, "mario", "mario1");
                CourseView page = session.OpenRange("Trucks");
                // The root picker fills after the page appears, so this waits until it has items.
                // "Categories" is a placeholder at index 0.
                Assert.Equal(new[] { "Categories", "Safety", "Engines" },
                    session.Until(() => Session.Named<Picker>(page, "picker_cat_level_1").Items.ToArray(), items => items.Length > 0));

                // Index 2 is "Engines". The second level then lists its children after the
                // placeholder, and only engine courses remain.
                session.On(() => Session.Named<Picker>(page, "picker_cat_level_1").SelectedIndex = 2);
                Assert.Equal(new[] { "Categories", "Diesel", "Electric" }, Items(session, page, "picker_cat_level_2"));
                Assert.Equal(new[] { "Engine basics", "Euro 6 manual", "Electric drive" }, session.Tiles(page));

                // Index 1 is "Diesel". The third level appears with "Euro 6" alone and no
                // placeholder, leaving one tile.
                session.On(() => Session.Named<Picker>(page, "picker_cat_level_2").SelectedIndex = 1);
                Assert.True(session.On(() => Session.Named<Picker>(page, "picker_cat_level_3").IsVisible));
                Assert.Equal(new[] { "Euro 6" }, Items(session, page, "picker_cat_level_3"));
                Assert.Equal(new[] { "Euro 6 manual" }, session.Tiles(page));

                // Another root's subcategories take the place of the first one's.
                session.On(() => Session.Named<Picker>(page, "picker_cat_level_1").SelectedIndex = 1);
                // Switching to "Safety" replaces the second level with "Road" and hides the third
                // level.
                Assert.Equal(new[] { "Road" }, Items(session, page, "picker_cat_level_2"));
                Assert.False(session.On(() => Session.Named<Picker>(page, "picker_cat_level_3").IsVisible));
                Assert.Equal(new[] { "Road safety" }, session.Tiles(page));

                // ALL shows all four tiles again, puts the root picker back on its placeholder and
                // hides the second level.
                session.On(() => Session.All<Button>(page).Single(b => b.Text == "ALL").SendClicked());
                Assert.Equal(4, session.Tiles(page).Length);
                Assert.Equal(0, session.On(() => Session.Named<Picker>(page, "picker_cat_level_1").SelectedIndex));
                Assert.False(session.On(() => Session.Named<Picker>(page, "picker_cat_level_2").IsVisible));
            }
        }

        [Fact]
        public void CategoriesOfARangeWithOneRootOrNone()
        {
            using (Session session = new Session().Start())
            {
                session.SignIn(0, "mario", "mario1");
                CourseView page = session.OpenRange("Buses");
                // A range with a single root lists it without the placeholder.
                Assert.Equal(new[] { "Safety" },
                    session.Until(() => Session.Named<Picker>(page, "picker_cat_level_1").Items.ToArray(), items => items.Length > 0));
                // The single root is chosen at once, so its subcategories show.
                Assert.Equal(new[] { "Doors" }, Items(session, page, "picker_cat_level_2"));

                // Offline, Trucks reopens with only the placeholder in its root picker but still
                // shows all four stored tiles.
                session.StopServer();
                session.Back();
                page = session.OpenRange("Trucks");
                Assert.Equal(new[] { "Categories" },
                    session.Until(() => Session.Named<Picker>(page, "picker_cat_level_1").Items.ToArray(), items => items.Length > 0));
                Assert.Equal(4, session.Tiles(page).Length);
            }
        }

        [Fact]
        public void PanelSlidesShowsTheMarketAndRefreshRebuildsThePage()
        {
            using (Session session = new Session().Start())
            {
                session.SignIn(0, "mario", "mario1");
                CourseView page = session.OpenRange("Trucks");
                PanelView panel = session.Panel(page);
                // For a signed-in user, the panel shows the app version and the market's name.
                Assert.Equal(new[] { "Version: 4.3", "Market: Italia" },
                    session.On(() => new[] { Session.Named<Label>(panel, "lblVersion").Text, Session.Named<Label>(panel, "lblMarket").Text }));

                // The first ImageButton on the page toggles the panel. Its container slides from X
                // at or beyond the page width into view, and back out on the second click.
                double width = session.On(() => page.Width);
                session.On(() => Session.All<ImageButton>(page).First().SendClicked());
                session.Until(() => ((View)panel.Parent).X < width - 1 && panel.Scale == 1);
                session.On(() => Session.All<ImageButton>(page).First().SendClicked());
                session.Until(() => ((View)panel.Parent).X >= width);

                // Info is for admins alone.
                session.Tap(panel, "imgInfo");
                // Waits long enough for the market popup to have opened before checking that it
                // stayed hidden for a user.
                System.Threading.Thread.Sleep(700);
                Assert.False(session.On(() => Session.Named<Frame>(page, "popupFrame").IsVisible));

                // Renames a course in the server's data, so the refreshed page shows where its
                // tiles came from.
                string data = Path.Combine(session.DataDir, "data.json");
                File.WriteAllText(data, File.ReadAllText(data).Replace("\"Road safety\"", "\"Road safety 2\""));
                int depth = session.Depth();
                session.Tap(panel, "imgRefresh");
                CourseView rebuilt = session.Replaced(page);
                Assert.Equal("Road safety 2", session.Tiles(rebuilt)[0]);
                // Refresh replaces the page instead of pushing a new one, so the depth stays the
                // same.
                Assert.Equal(depth, session.Depth());

                // The server is reached but fails the courses: the stored ones stay, here and on the business lines.
                File.WriteAllText(data, File.ReadAllText(data).Replace("\"code\": \"IT\"", "\"code\": \"XX\""));
                session.Tap(session.Panel(rebuilt), "imgRefresh");
                CourseView failed = session.Replaced(rebuilt);
                Assert.Equal("Road safety 2", session.Tiles(failed)[0]);
                // Goes through the business lines and reopens Trucks, checking that the failed
                // refresh left them usable.
                session.Tap(session.Panel(failed), "imgBusiness");
                rebuilt = session.OpenRange("Trucks");

                session.StopServer();
                session.Tap(session.Panel(rebuilt), "imgRefresh");
                CourseView offline = session.Replaced(rebuilt);
                Assert.Equal("Road safety 2", session.Tiles(offline)[0]);
                Assert.Equal(depth, session.Depth());
            }
        }

        [Fact]
        public void AdminChangesMarketToTheSameRangeOrItsBusinessLines()
        {
            using (Session session = new Session().Start())
            {
                session.SignIn(0, "admin", "admin1");
                CourseView page = session.OpenRange("Trucks");
                // The admin's role is stored at sign-in, and it is what lets the Info button open
                // the market list.
                Assert.Equal("admin", Preferences.Get("role", null));
                session.Tap(session.Panel(page), "imgInfo");
                // Waits for the market list to be filled from the server before reading it.
                ListView markets = session.Until(() => Session.Named<ListView>(page, "marketList"), list => list.ItemsSource != null);
                Assert.Equal(new[] { "France", "Headquarters", "Italia" },
                    session.On(() => markets.ItemsSource.Cast<Client.Model.Market>().Select(m => m.descrizione).ToArray()));
                // Choosing Italia, the current market, rebuilds the same range page, with three
                // pages on the stack.
                session.On(() => markets.SelectedItem = markets.ItemsSource.Cast<Client.Model.Market>().Last());

                CourseView italy = session.Replaced(page);
                Assert.Equal("Market: Italia", session.On(() => Session.Named<Label>(session.Panel(italy), "lblMarket").Text));
                Assert.Equal(3, session.Depth());

                // France has no Buses: its business lines take the place of the old ones.
                session.Tap(session.Panel(italy), "imgBusiness");
                page = session.OpenRange("Buses");
                session.Tap(session.Panel(page), "imgInfo");
                markets = session.Until(() => Session.Named<ListView>(page, "marketList"), list => list.ItemsSource != null);
                // Choosing France, which has no Buses, goes back to its business lines at depth 2
                // and stores FR as the market.
                session.On(() => markets.SelectedItem = markets.ItemsSource.Cast<Client.Model.Market>().First());
                Assert.Equal(new[] { "Camions" }, session.Ranges());
                Assert.Equal(2, session.Depth());
                Assert.Equal("FR", Preferences.Get("market", null));
            }
        }
    }
}
