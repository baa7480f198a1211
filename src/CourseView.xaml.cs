/*
 * Lists the courses of one range as boxes and filters them through three chained category pickers,
 * with a slide-in side panel for refresh, edit mode and market switching. The constructor builds
 * the boxes and collects the category ids the courses use, then starts loading the range's
 * categories from the server, giving each one its chain of ancestor ids. Level 1 offers the root
 * categories reached from the courses. Picking at level 1 or 2 fills the next level with course
 * categories whose parent is the pick, and OnCategorySelected shows only boxes whose course has a
 * category in the picked subtree. Refreshing or changing market replaces this page in the
 * navigation stack with a fresh one built from the stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Client.Services;
using Client.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Realms;

namespace Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourseView : ContentPage
    {
        /// <summary>
        /// Read by the panel's X constraint in CreatePanel, so it must match where the panel should
        /// sit whenever layout runs again; AnimatePanel flips it before animating.
        /// </summary>
        bool PanelShowing = false;
        StackLayout _panel;
        /// <summary>
        /// -1 means not yet measured; the width constraint sets it once to a third of the parent's
        /// width and keeps that value afterwards.
        /// </summary>
        double _panelWidth = -1;

        /// <summary>
        /// Every category of the range, each a copy carrying the ids of all its ancestors; filled
        /// by LoadCategories.
        /// </summary>
        List<Category> categories = new List<Category>();
        /// <summary>
        /// Distinct category ids used by the range's courses, after the "All" entry added by
        /// InitializeListCategories.
        /// </summary>
        List<string> courses_categories = new List<string>();

        Range range;

        /// <summary>
        /// Items of the three pickers; a list may begin with an id "-1" placeholder that stands for
        /// every category listed at that level.
        /// </summary>
        List<Category> categories_1_level = new List<Category>();
        List<Category> categories_2_level = new List<Category>();
        List<Category> categories_3_level = new List<Category>();

        Category selectedCat1Level;

        public CourseView(Range range_)
        {
            range = range_;
            loadCourseList();
        }

        public Category SelectedCat1Level
        {
            get { return selectedCat1Level; }
            // Raises the change notification only when a different category is set, so bindings
            // are not refreshed for the same value.
            set
            {
                if (selectedCat1Level != value)
                {
                    selectedCat1Level = value;
                    OnPropertyChanged(nameof(SelectedCat1Level));
                }
            }
        }

        /// <summary>
        /// InitializeComponent must run before GetBoxList and CreatePanel, since both use controls
        /// that this class does not create itself (layout, pickers, Wrapper).
        /// </summary>
        public void loadCourseList()
        {
            InitializeComponent();
            GetBoxList(range);
            CreatePanel();
        }

        private async void LoadCategories()
        {
            // Relies on GetBoxList having filled courses_categories first; the pickers are wired
            // only once this request returns.
            List<Category> categoryList = await RestService.GetCategories(range.code);
            
            foreach (Category cat in categoryList)
            {
                Category item = new Category() { id = cat.id, description = cat.description, parent = cat.parent };
                // Both null and an empty string mean a root category, which gets no ancestors.
                if (cat.parent != "" && cat.parent != null)
                {
                    searchAncestors(categoryList, cat, item);
                }
                categories.Add(item);
            }

            // Example: course category 5 with parent 2, whose parent is null, adds 5 and then its
            // ancestor 2; the RemoveAll below drops 5, leaving the placeholder and root 2.
            categories_1_level.Clear();
            categories_1_level.Add( new Category { id = "-1", description = "Categories" });
            foreach (string idc in courses_categories)
            {
                Category cTemp = categories.Find(c => c.id == idc && !categories_1_level.Contains(c));

                if ( cTemp != null )
                {
                    categories_1_level.Add(cTemp);
                    if ( cTemp.idAncestors.Count > 0 )
                        categories_1_level.AddRange(categories.FindAll(c => cTemp.idAncestors.Contains(c.id) && !categories_1_level.Contains(c)));
                }
            }

            // Keeps only entries whose parent is null, the placeholder included; a category whose
            // parent is an empty string is removed here as well.
            categories_1_level.RemoveAll(cr => cr.parent != null);

            // The placeholder plus exactly one root: the placeholder goes, so index 0 below is
            // that root.
            if ( categories_1_level.Count == 2 )
            {
                categories_1_level.RemoveAt(0);
            }

            picker_cat_level_1.ItemsSource = categories_1_level;
            // The index is set before the handler is attached, so this first selection does not
            // trigger filtering by itself.
            picker_cat_level_1.SelectedIndex = 0;
            picker_cat_level_1.SelectedIndexChanged += Picker_cat_level_1_SelectedIndexChanged;
            picker_cat_level_2.IsVisible = false;
            picker_cat_level_3.IsVisible = false;
            // A single category selected directly is filtered on, and its subcategories shown, at once.
            if (categories_1_level[0].id != "-1")
                Picker_cat_level_1_SelectedIndexChanged(picker_cat_level_1, EventArgs.Empty);
        }

        /// <summary>
        /// Follows the parent chain upward, adding each ancestor's id to item; for 7 → 5 → 2 →
        /// null, item.idAncestors becomes [5, 2].
        /// </summary>
        private void searchAncestors(List<Category> categories, Category cat, Category item)
        {
            foreach ( Category c in categories )
            {
                if ( c.id == cat.parent )
                {
                    item.idAncestors.Add(c.id);
                    searchAncestors(categories, c, item);
                }
            }
        }

        private void Picker_cat_level_1_SelectedIndexChanged(object sender, EventArgs e)
        {
            categories_2_level.Clear();
            if (picker_cat_level_2.ItemsSource != null)
            {
                // Clears the copy of categories_2_level that was last given to the picker.
                picker_cat_level_2.ItemsSource.Clear();
            }
            picker_cat_level_2.IsVisible = false;

            if (picker_cat_level_3.ItemsSource != null)
            {
                picker_cat_level_3.ItemsSource.Clear();
            }
            picker_cat_level_3.IsVisible = false;

            string id_category = ((Category)picker_cat_level_1.SelectedItem).id;

            if ( id_category != "-1" )
            {
                categories_2_level.Add(new Category { id = "-1", description = "Categories" });
                // Only ids the courses use directly are offered as children here, so a category
                // reached only as an ancestor of a deeper course category does not appear.
                foreach (string idc in courses_categories)
                {
                    Category cTemp = categories.Find
                    (
                        c => c.id == idc &&
                        c.parent == ((Category)picker_cat_level_1.SelectedItem).id
                    );

                    if ( cTemp != null )
                    {
                        categories_2_level.Add(cTemp);
                    }
                }

                // More than one entry means at least one child exists beside the placeholder; with
                // exactly one child the placeholder is dropped and that child becomes index 0.
                if (categories_2_level.Count > 1)
                {
                    if (categories_2_level.Count == 2)
                    {
                        categories_2_level.RemoveAt(0);
                    }

                    // A new list makes the picker show the new items; the handler is detached
                    // meanwhile, since the picker's reset clears its selection.
                    picker_cat_level_2.SelectedIndexChanged -= Picker_cat_level_2_SelectedIndexChanged;
                    picker_cat_level_2.ItemsSource = categories_2_level.ToList();
                    picker_cat_level_2.SelectedIndexChanged += Picker_cat_level_2_SelectedIndexChanged;
                    picker_cat_level_2.IsVisible = true;
                    // With the handler attached, a change of index fires the level 2 handler,
                    // which can fill level 3 from the selected child.
                    picker_cat_level_2.SelectedIndex = 0;

                    // Filters on every level 2 entry's subtree; with a single child this is the
                    // same as that child's subtree.
                    OnCategorySelected(2, "-1");
                }
                else
                {
                    // The picked category has no child categories, so filtering is on its own
                    // subtree.
                    OnCategorySelected(1, id_category);
                }
            }
            else
            {
                // The level 1 placeholder shows courses under any root category listed there.
                OnCategorySelected(1, id_category);
            }
        }

        /// <summary>
        /// Mirrors the level 1 handler one level down, so only level 3 is reset.
        /// </summary>
        private void Picker_cat_level_2_SelectedIndexChanged(object sender, EventArgs e)
        {
            categories_3_level.Clear();
            if ( picker_cat_level_3.ItemsSource != null )
            {
                picker_cat_level_3.ItemsSource.Clear();
            }
            picker_cat_level_3.IsVisible = false;

            string id_category = ((Category)picker_cat_level_2.SelectedItem).id;

            if (id_category != "-1")
            {
                categories_3_level.Add(new Category { id = "-1", description = "Categories" });
                foreach (string idc in courses_categories)
                {
                    Category cTemp = categories.Find
                    (
                        c => c.id == idc &&
                        c.parent == ((Category)picker_cat_level_2.SelectedItem).id
                    );

                    if (cTemp != null)
                    {
                        categories_3_level.Add(cTemp);
                    }
                }

                if (categories_3_level.Count > 1)
                {
                    if (categories_3_level.Count == 2)
                    {
                        categories_3_level.RemoveAt(0);
                    }

                    // A new list and a detached handler, as for level 2.
                    picker_cat_level_3.SelectedIndexChanged -= Picker_cat_level_3_SelectedIndexChanged;
                    picker_cat_level_3.ItemsSource = categories_3_level.ToList();
                    picker_cat_level_3.IsVisible = true;
                    picker_cat_level_3.SelectedIndexChanged += Picker_cat_level_3_SelectedIndexChanged;
                    picker_cat_level_3.SelectedIndex = 0;

                    OnCategorySelected(3, "-1");
                }
                else
                {
                    // No child categories at level 3, so filtering is on the picked level 2
                    // category.
                    OnCategorySelected(2, id_category);
                }
                    
            }
            else
            {
                OnCategorySelected(2, id_category);
            }
        }

        private void Picker_cat_level_3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Level 3 is the last level; its placeholder id "-1" filters on all level 3 entries.
            string id_category = ((Category)picker_cat_level_3.SelectedItem).id;
            OnCategorySelected(3, id_category);
        }

        /// <summary>
        /// Adds cat and, recursively, every descendant found in categories, skipping ids already
        /// present; e.g. cat 2 with child 5 and grandchild 7 yields [2, 5, 7].
        /// </summary>
        private void searchCategoriesIdOfCourseToShow(List<string> catCourses, string cat)
        {
            if (!catCourses.Contains(cat))
                catCourses.Add(cat);

            foreach (Category c in categories)
            {
                if (c.parent == cat)
                {
                    if (!catCourses.Contains(c.id))
                        catCourses.Add(c.id);
                    searchCategoriesIdOfCourseToShow(catCourses, c.id);
                }
            }
        }

        /// <summary>
        /// Any level other than 2 or 3 uses the level 1 list, and the placeholder's own "-1" id is
        /// added along with the subtree of every other entry.
        /// </summary>
        private void searchAllCategoriesIdOfCourseToShow( int level, List<string> catCourses, string cat ) 
        {
            List<Category> levelCategories = categories_1_level;
            if (level == 2)
                levelCategories = categories_2_level;
            else if (level == 3)
                levelCategories = categories_3_level;

            foreach (Category c in levelCategories)
            {
                searchCategoriesIdOfCourseToShow(catCourses, c.id);
            }
        }
        
        private void InitializeListCategories()
        {
            courses_categories.Clear();
            courses_categories.Add("All");
        }

        private void PopulateListCategories(Course c)
        {
            // Null ids are skipped and duplicates kept out, so each used id appears once.
            foreach (string catId in c.categories)
                if (catId != null && !courses_categories.Contains(catId))
                {
                    courses_categories.Add(catId);
                }
        }

        /// <summary>
        /// Boxes are added in ascending course order, and only CourseBox instances go into layout,
        /// which OnCategorySelected and the edit handler rely on when they cast its children.
        /// </summary>
        private void GetBoxList(Range range)
        {
            toggleActivityIndicator();
            RangeTitle.Text = range.description;
            InitializeListCategories();

            if (range.courses.Count > 0)
            {
                IOrderedEnumerable<Course> courses = range.courses.OrderBy(course => course.order);
                foreach (Course c in courses)
                {
                    PopulateListCategories(c);

                    CourseBox box = new CourseBox(c);

                    layout.Children.Add(box);
                }
            }

            // LoadCategories is not awaited: the toggle below runs as soon as it reaches its first
            // await, and the pickers are filled later.
            LoadCategories();
            toggleActivityIndicator();
        }

        /// <summary>
        /// Builds the panel once; later calls do nothing while _panel is set.
        /// </summary>
        void CreatePanel()
        {
            if (_panel == null)
            {
                _panel = new StackLayout
                {
                    Padding = 15,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    BackgroundColor = Color.FromRgba(0, 0, 0, 180)
                };

                PanelView panelView = new PanelView(range);
                panelView.RefreshButtonClicked += panel_RefreshButtonClicked;
                panelView.EditButtonClicked += panel_EditButtonClicked;
                panelView.InfoButtonClicked += panel_InfoButtonClicked;
                _panel.Children.Add(panelView);

                // The top offset is 50 on Android and iOS, and 100 on any other platform.
                int panelTop = 100;
                switch (DeviceInfo.Platform.ToString())
                {
                    case "Android": panelTop = 50;  break;
                    case "iOS": panelTop = 50 ; break;
                    case "UWP": break;
                }

                // Example: with a parent 900 wide, the width is 300, so the hidden panel sits at X
                // 900, just past the right edge, and the shown one at 600.
                Wrapper.Children.Add
                (
                    _panel,
                    Constraint.RelativeToParent(p => Wrapper.Width - (PanelShowing ? _panelWidth : 0 )),
                    Constraint.Constant(panelTop),
                    Constraint.RelativeToParent(p => { if (_panelWidth == -1) _panelWidth = p.Width / 3.0; return _panelWidth; }),
                    Constraint.RelativeToParent(p => p.Height)
                );
            }
        }

        async void AnimatePanel(object sender, EventArgs e)
        {
            PanelShowing = !PanelShowing;
            if (PanelShowing)
            {
                // Children start at scale 0 so they can pop in after the slide.
                foreach (var child in _panel.Children)
                    child.Scale = 0;

                // slides the panel onto the screen from the right
                Rectangle rect = new Rectangle
                (
                    ContentWrapper.Width - _panel.Width,
                    _panel.Y, _panel.Width, _panel.Height
                );

                await _panel.LayoutTo(rect, length: 250, easing: Easing.CubicIn);

                // Each child in turn grows to 1.2 and settles back at 1.0, taking 100 ms per
                // child.
                foreach (var child in _panel.Children)
                {
                    await child.ScaleTo(1.2, 50, Easing.CubicIn);
                    await child.ScaleTo(1.0, 50, Easing.CubicOut);
                }
            }
            else
            {
                // slides the panel off the screen to the right
                Rectangle rect = new Rectangle
                (
                    ContentWrapper.Width,
                    _panel.Y, _panel.Width, _panel.Height
                );

                await _panel.LayoutTo(rect, 200, Easing.CubicOut);

                // Reset to 0 so that the next opening starts from hidden children.
                foreach (var child in _panel.Children)
                    child.Scale = 0;
            }

        }

        /// <summary>
        /// Each call inverts all three flags, so calls come in pairs and the second call of a pair
        /// restores the state the first one found.
        /// </summary>
        public void toggleActivityIndicator()
        {
            activity.IsEnabled = !activity.IsEnabled;
            activity.IsRunning = !activity.IsRunning;
            activity.IsVisible = !activity.IsVisible;
        }

        private async void panel_RefreshButtonClicked(object sender, EventArgs e)
        {
            toggleActivityIndicator();
            await Task.Delay(1000);

            if (await RestService.isOnline())
            {
                // The stored data for the market is cleared only when the server sends the courses;
                // offline or when that fails, the range is rebuilt from what is already stored.
                Market market = await RestService.GetCourses(new Model.Requests.GetCoursesRequest(Utility.getPlatform(), Preferences.Get("market", null)));
                if (market != null)
                    RealmService.clearMarket(Preferences.Get("market", null));
                RealmService.setMarket(market);
            }

            // The range is read from the store whether or not the server was reached.
            Model.Range range_ = RealmService.getRange(range.code);

            // The top page is captured before the push and removed after it, so the new page takes
            // its place and Back does not return to the old one.
            Page last = Navigation.NavigationStack.Last();

            await Navigation.PushAsync(new CourseView(range_));
            Navigation.RemovePage(last);

            await Task.Delay(1000);
            toggleActivityIndicator();
        }

        private void panel_EditButtonClicked(object sender, EventArgs e)
        {
            // Acts only on boxes whose selected language FileService reports as present; the other
            // boxes keep their button unchanged.
            foreach (View item in layout.Children)
            {
                if ( FileService.LanguageExist(((CourseBox)item).course.languages.Where(c => c.code == ((CourseBox)item).languageSelected).FirstOrDefault() ))
                {
                    ImageButton downloadbtn = (ImageButton)item.FindByName("imgBtnDld");
                    // "Disable" turns the download button into a delete action with the bin icon
                    // and shakes the box; any other value restores the download action and icon.
                    if (((PanelView)sender).EditCommandParameter == "Disable")
                    {
                        downloadbtn.Source = ImageSource.FromResource("Client.Assets.img.cestino.png", typeof(CourseView).GetTypeInfo().Assembly);
                        downloadbtn.CommandParameter = "Delete";
                        AnimateBox((CourseBox)item);
                    }
                    else
                    {
                        downloadbtn.Source = ImageSource.FromResource("Client.Assets.img.fleg.png", typeof(CourseView).GetTypeInfo().Assembly);
                        downloadbtn.CommandParameter = "Download";
                    }
                }
            }
        }

        private async void panel_InfoButtonClicked(object sender, EventArgs e)
        {
            // Only the "admin" role opens the popup, which lists the stored markets sorted by
            // description.
            if ( Preferences.Get("role", null).Equals("admin") )
            {
                await Task.Delay(500);
                var markets = RealmService.getMarkets();
                markets = markets.OrderBy(market => market.descrizione).ToList();
                marketList.ItemsSource = markets;
                popupFrame.IsVisible = true;
            }
        }

        /// <summary>
        /// Shakes the box after stopping any running animation, with shrinking amplitudes 15, 9, 5
        /// and 2 in eight 50 ms steps (400 ms in all).
        /// </summary>
        private async void AnimateBox( CourseBox item )
        {
            uint timeout = 50;
            item.CancelAnimations();

            await item.TranslateTo(-15, 0, timeout);
            await item.TranslateTo(15, 0, timeout);
            await item.TranslateTo(-9, 0, timeout);
            await item.TranslateTo(9, 0, timeout);
            await item.TranslateTo(-5, 0, timeout);
            await item.TranslateTo(5, 0, timeout);
            await item.TranslateTo(-2, 0, timeout);
            await item.TranslateTo(2, 0, timeout);

            // Puts the box back exactly in place after the last step, which ends at 2.
            item.TranslationX = 0;
        }

        /// <summary>
        /// Resetting level 1 to index 0 fires its handler when the index changes; all boxes are
        /// then shown, including courses with no matching category.
        /// </summary>
        private void Selectall()
        {
            picker_cat_level_1.SelectedIndex = 0;
            picker_cat_level_2.IsVisible = false;
            picker_cat_level_3.IsVisible = false;

            foreach (View item in layout.Children)
            {
                item.IsVisible = true;
            }

            scrollViewCourses.ScrollToAsync(0, 0, true);
        }

        private void OnCategorySelected(int level, string cat)
        {
            List<string> catCourses = new List<string>();

            // "-1" means the placeholder was picked at this level, so every entry listed there
            // counts.
            if ( cat == "-1" )
            {
                searchAllCategoriesIdOfCourseToShow(level, catCourses, cat);
            }
            else
            {
                searchCategoriesIdOfCourseToShow(catCourses, cat);
            }

            // A box is shown when at least one of its course's category ids is in the set, so a
            // course with no categories is hidden.
            foreach (CourseBox item in layout.Children )
            {
                var match = false;
                foreach ( string catId in item.course.categories )
                {
                    if ( catCourses.Contains(catId) )
                    {
                        match = true;
                        break;
                    }
                }

                item.IsVisible = match;
            }

            scrollViewCourses.ScrollToAsync(0, 0, true);
        }

        private async void marketList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            popupFrame.IsVisible = false;

            toggleActivityIndicator();
            await Task.Delay(2000);

            // The chosen market is stored before the fetch, so later refreshes request this
            // market.
            Preferences.Set("market", ((Market)e.SelectedItem).code);

            // Unlike the refresh handler, this stores the fetched courses without first clearing
            // the market's stored data.
            RealmService.setMarket
            (
                await RestService.GetCourses
                (
                    new Model.Requests.GetCoursesRequest
                    (
                        Utility.getPlatform(), 
                        ((Market)e.SelectedItem).code
                    )
                )
            ) ;

            // Looks for the same range code among the ranges of the new market.
            Range range_ = RealmService.getRanges(((Market)e.SelectedItem).code).FirstOrDefault(r => r.code == this.range.code);
            // Captured before any push so that the page removed at the end is this one.
            Page prevousPage = Navigation.NavigationStack.Last();
            if (range_ != null)
            {
                await Navigation.PushAsync(new CourseView(range_));
            }
            else
            {
                // Without that range, the page below this one is replaced by a BusinessLinesView
                // and this page is removed too; a stack [A, P, this] becomes [A,
                // BusinessLinesView].
                List<Page> navigationSTack = Navigation.NavigationStack.ToList();
                Page parentPage = navigationSTack.ElementAt(navigationSTack.Count - 2);
                await Navigation.PushAsync(new BusinessLinesView(null));
                Navigation.RemovePage(parentPage);
            }
            Navigation.RemovePage(prevousPage);

            await Task.Delay(1000);
            toggleActivityIndicator();
        }

        private void Button_All_Clicked(object sender, EventArgs e)
        {
            Selectall();
        }
    }
}
