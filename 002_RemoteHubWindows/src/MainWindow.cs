/*
 * Runs the main window of a Windows remote-access client. It shows a login form and, after a
 * successful login, a filterable tree of the account's computers grouped by group name, polled
 * from the server every fifteen seconds. From that tree it opens one session window per computer,
 * and it offers dialogs for device details, deployment codes, password change, update checks and
 * an About box. All server calls go through the current Client. An integer generation counter is
 * raised on login, logout, return to the login view and close. Each awaited call captures the
 * counter beforehand and drops its result if the counter has changed, so a late reply never writes
 * into a newer view or account.
 */
using Connect.Updates;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
namespace RemoteHub.Windows {
/// <summary>
/// One window hosts both views by replacing its Content: ShowLogin builds the login form and
/// ShowComputers builds the computer list. The fields below keep the state shared between the two
/// views and the background timer.
/// </summary>
public class MainWindow : Window {
    /// <summary>
    /// Preferences are loaded once when the window is constructed and saved in place. This one
    /// object holds the saved email, server address, certificate pin, stored login and favorites.
    /// </summary>
    private Preferences preferences = Preferences.Load();
    /// <summary>
    /// Null while the login view is shown. Refresh, the keyboard shortcuts and the dialogs check it
    /// to tell whether a user is logged in.
    /// </summary>
    private Client client;
    private User user;
    /// <summary>
    /// Holds the last device list from the dashboard. BuildTree filters and groups it, and it is
    /// swapped for a new list on each successful refresh.
    /// </summary>
    private List<Computer> computers = new List<Computer>();
    /// <summary>
    /// Keyed by computer id, so there is at most one session window per computer. An entry is
    /// removed when its window raises Closed.
    /// </summary>
    private Dictionary<string, SessionWindow> sessions = new Dictionary<string, SessionWindow>();
    /// <summary>
    /// Holds the names of groups the user has collapsed, so the collapsed state survives each
    /// rebuild of the tree. It is cleared on return to the login view.
    /// </summary>
    private HashSet<string> collapsed = new HashSet<string>();
    private DispatcherTimer timer = new DispatcherTimer();
    private TextBlock feedback, account, summary, selection;
    private TextBox search;
    private CheckBox onlineOnly, favoritesOnly;
    private TreeView tree;
    private Button connect, refresh;
    /// <summary>
    /// The loading flag stops Refresh from overlapping itself. The closing flag stops late replies
    /// from touching a window that is shutting down. The treeBuilding flag stops BuildTree from
    /// re-entering and keeps group expand and collapse events from being recorded during a rebuild.
    /// </summary>
    private bool loading, closing, treeBuilding;
    /// <summary>
    /// Raised by ShowLogin, Logout, a login attempt and Closing. A saved copy that no longer
    /// matches means the account or view has changed since an awaited call began.
    /// </summary>
    private int generation;
    private readonly WindowsUpdates updates = new WindowsUpdates("windows");
    private bool checkingUpdates;
    /// <summary>
    /// The update notice window currently shown, if any. It is closed when a session opens, when a
    /// newer notice replaces it and when the main window closes.
    /// </summary>
    private Window updateNotice;
    public MainWindow() {
        Ui.Apply(this);
        Title = "Connect · מחשבים"; Width = 490; Height = 800; MinWidth = 450; MinHeight = 600; FontFamily = new FontFamily("Segoe UI"); FontSize = 14; Background = new SolidColorBrush(Color.FromRgb(247, 246, 250)); WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // On each timer tick the list is refreshed. An update check follows only when a user is
        // logged in, no sessions are open and the updater reports a check as due. On close, the
        // flag and the generation bump make pending awaits drop their results. Sessions are shut
        // down from an array snapshot, so enumeration stays valid if a session's Closed handler
        // removes it from the dictionary.
        timer.Interval = TimeSpan.FromSeconds(15); timer.Tick += async delegate { await Refresh(); if (client != null && sessions.Count == 0 && updates.Due) await CheckForUpdates(false); }; Loaded += async delegate { await CheckForUpdates(false); }; Closing += (sender, args) => { if (updateNotice != null) updateNotice.Close(); closing = true; generation++; timer.Stop(); foreach (var session in sessions.Values.ToArray()) session.ShutdownAndStop(); };
        ShowLogin();
    }
    private void ShowLogin() {
        // Resets all per-account state. Raising the generation makes any login, refresh or dialog
        // request still in flight discard its reply. Clearing the collapsed set means the next
        // account starts with every group expanded.
        generation++; timer.Stop(); client = null; user = null; computers.Clear(); collapsed.Clear(); Title = "Connect · כניסה";
        var root = new DockPanel();
        var brandBar = new Border { Height = 4, Background = Ui.Blue }; DockPanel.SetDock(brandBar, Dock.Top); root.Children.Add(brandBar);
        // Docking the About button at the bottom before the scroll viewer is added lets the scroll
        // viewer, as the last child, fill the remaining space.
        var about = Ui.Button("About · 1.0.12"); about.Click += (sender, args) => ShowAbout(); about.Foreground = Ui.Muted; about.HorizontalAlignment = HorizontalAlignment.Center; about.Margin = new Thickness(0, 12, 0, 18); DockPanel.SetDock(about, Dock.Bottom); root.Children.Add(about);
        var panel = new StackPanel { Margin = new Thickness(32, 28, 32, 18), MaxWidth = 400, FlowDirection = FlowDirection.RightToLeft };
        panel.Children.Add(Ui.Brand(190));
        var brand = Ui.Text("המחשבים שלך, במרחק לחיצה", 16); brand.Margin = new Thickness(0, 10, 0, 27); brand.Foreground = Ui.Muted; panel.Children.Add(brand);
        var card = new StackPanel { Margin = new Thickness(23) };
        var cardBorder = new Border { Background = Brushes.White, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(26), Child = card }; panel.Children.Add(cardBorder);
        var heading = Ui.Text("כניסה לחשבון", 21); heading.FontWeight = FontWeights.SemiBold; heading.Margin = new Thickness(0, 0, 0, 21); card.Children.Add(heading);
        card.Children.Add(Ui.Text("אימייל", 13)); var email = new TextBox { Text = preferences.Email ?? "", FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 7, 0, 17) }; AutomationProperties.SetName(email, "אימייל"); card.Children.Add(email);
        card.Children.Add(Ui.Text("סיסמה", 13)); var password = new PasswordBox { FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 7, 0, 15) }; AutomationProperties.SetName(password, "סיסמה"); card.Children.Add(password);
        var remember = new CheckBox { Content = "שמור יוזר וסיסמה במחשב זה", IsChecked = preferences.RememberLogin, Margin = new Thickness(0, 0, 0, 10) }; card.Children.Add(remember);
        var notice = Ui.Text("הפרטים נשמרים בהצפנה עבור משתמש Windows הנוכחי.", 11); notice.Foreground = Ui.Muted; notice.Margin = new Thickness(0, 0, 0, 14); card.Children.Add(notice);
        var error = Ui.Text("", 12); error.Foreground = Brushes.Firebrick; error.Margin = new Thickness(0, 0, 0, 6); card.Children.Add(error);
        var login = Ui.Button("כניסה לחשבון"); login.Height = 43; login.Margin = new Thickness(0, 4, 0, 0); login.Background = Ui.Blue; login.Foreground = Brushes.White; login.IsDefault = true; card.Children.Add(login);
        var advanced = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        advanced.Children.Add(Ui.Text("כתובת שרת", 12)); var address = new TextBox { Text = preferences.Address, FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 6, 0, 12) }; AutomationProperties.SetName(address, "כתובת שרת"); advanced.Children.Add(address);
        advanced.Children.Add(Ui.Text("טביעת תעודה פרטית · SHA-256 (אופציונלי)", 12)); var pin = new TextBox { Text = preferences.Pin ?? "", FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap }; AutomationProperties.SetName(pin, "טביעת תעודת שרת"); advanced.Children.Add(pin);
        // The server address and pin boxes are always created and filled from preferences. Only
        // the expander that shows them depends on ManagedServer, so a managed build still connects
        // with the stored values.
        if (!BuildInfo.ManagedServer) panel.Children.Add(new Expander { Header = "הגדרות חיבור לשרת", Content = advanced, Margin = new Thickness(2, 21, 2, 0), Foreground = Ui.Muted });
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // The stored password is looked up by the triple of server address, email and pin. It is
        // filled in only when a login was saved for exactly that combination.
        bool autofilled = preferences.TryGetPassword(address.Text, email.Text, pin.Text, out string savedPassword);
        if (autofilled) password.Password = savedPassword;
        // Drops this method's reference to the plain-text password once it has been copied into
        // the PasswordBox.
        savedPassword = null;
        // Editing the email, address or pin after an autofill clears the filled password. This
        // keeps a password saved for one server or account from being sent to another. A password
        // the user typed is left alone, because autofilled is false then.
        TextChangedEventHandler invalidateAutofill = delegate {
            if (autofilled) { password.Clear(); autofilled = false; }
        };
        email.TextChanged += invalidateAutofill;
        address.TextChanged += invalidateAutofill;
        pin.TextChanged += invalidateAutofill;
        // Unticking remember deletes the stored login at once. If deletion fails, the box is
        // ticked again so it matches the data still on disk.
        remember.Unchecked += (sender, args) => { try { preferences.ClearLogin(); } catch { error.Text = "לא ניתן למחוק את הפרטים השמורים. בדקו הרשאות לתיקיית ההעדפות."; remember.IsChecked = true; } };
        // Login first posts the credentials and then loads the dashboard with the same Client. The
        // client, user and computer fields are set only after both calls succeed, so a failed
        // attempt leaves the window logged out.
        login.Click += async delegate {
            login.IsEnabled = false; email.IsEnabled = address.IsEnabled = pin.IsEnabled = password.IsEnabled = remember.IsEnabled = false; login.Content = "מתחבר…"; error.Text = "";
            // Each attempt takes a fresh generation value. A second attempt or a close while this
            // one is awaiting makes the check below drop this result. The password is copied out
            // before the await, so later edits to the box do not affect this request.
            int attempt = ++generation; string pass = password.Password, mail = email.Text.Trim(); bool save = remember.IsChecked == true;
            try {
                Client attemptClient = new Client(address.Text, pin.Text); await attemptClient.Send<Reply>("/api/login", new { email = mail, password = pass }); Dashboard dashboard = await attemptClient.Send<Dashboard>("/api/dashboard");
                // Returns without changing the view when the window is closing or a newer attempt
                // has started. The finally block still restores the controls.
                if (closing || attempt != generation) return;
                client = attemptClient;
                user = dashboard.user;
                // A dashboard with no devices array is treated as an empty list, so BuildTree
                // shows the empty-account message instead of failing.
                computers = (dashboard.devices ?? new Computer[0]).ToList();
                string credentialWarning = "";
                // The stored address and pin are read from the client, not from the text boxes.
                // The remember flag is passed through, so StoreLogin decides whether to keep or
                // drop the saved password. A failure here does not undo the login and only
                // produces a warning.
                try { preferences.StoreLogin(client.Address, mail, client.Pin, pass, save); }
                catch { credentialWarning = "הכניסה הצליחה, אבל לא ניתן לשמור את פרטי הכניסה במחשב."; }
                password.Clear();
                // The warning is written after ShowComputers because feedback is created there and
                // is null until that view exists. The poll timer starts only once a user is logged
                // in.
                ShowComputers(); feedback.Text = credentialWarning; timer.Start();
            }
            catch (Exception exception) { error.Text = exception.Message; }
            finally { pass = null; login.Content = "כניסה לחשבון"; login.IsEnabled = true; email.IsEnabled = address.IsEnabled = pin.IsEnabled = password.IsEnabled = remember.IsEnabled = true; }
        };
        // Runs the window-wide text and layout pass after the whole login tree has been built, so
        // it sees every new element.
        L.Apply(this);
    }
    /// <summary>
    /// Builds the list view. The DockPanel order matters: the menu, brand bar and header are docked
    /// at the top and the footer card at the bottom. The tree's border is added last, so
    /// LastChildFill gives it the remaining height. The footer controls feedback, selection,
    /// connect and summary are stored in fields that BuildTree, UpdateSelection and Refresh write
    /// to.
    /// </summary>
    private void ShowComputers() {
        Title = "Connect · " + user.email;
        var shell = new DockPanel { LastChildFill = true }; Content = shell;
        Menu mainMenu = BuildMainMenu(); DockPanel.SetDock(mainMenu, Dock.Top); shell.Children.Add(mainMenu);
        var brandBar = new Border { Height = 4, Background = Ui.Blue }; DockPanel.SetDock(brandBar, Dock.Top); shell.Children.Add(brandBar);
        var top = new StackPanel { Margin = new Thickness(16, 14, 16, 4) }; DockPanel.SetDock(top, Dock.Top); shell.Children.Add(top);
        var title = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var add = Ui.Button("+ הוספת מחשב");
        add.ToolTip = "יצירת קוד פריסה ובחירת מדיניות חיבור";
        add.Click += async delegate { await DeploymentDialog(); };
        DockPanel.SetDock(add, Dock.Right); title.Children.Add(add);
        title.Children.Add(Ui.Brand(142));
        top.Children.Add(title);
        var accountBar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        account = Ui.Text(user.email, 13); account.Foreground = Ui.Muted; account.FlowDirection = FlowDirection.LeftToRight;
        Menu accountMenu = new Menu { Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Right };
        MenuItem accountMenuItem = new MenuItem { Header = "חשבון" };
        MenuItem portal = new MenuItem { Header = "ניהול לקוחות ומחשבים" }; portal.Click += delegate { OpenPortal(); };
        MenuItem clear = new MenuItem { Header = "מחיקת פרטי כניסה שמורים" };
        clear.Click += (sender, args) => { try { preferences.ClearLogin(); feedback.Text = "פרטי הכניסה השמורים נמחקו"; } catch { feedback.Text = "לא ניתן למחוק את פרטי הכניסה"; } };
        accountMenuItem.Items.Add(clear);
        MenuItem logout = new MenuItem { Header = "יציאה" }; logout.Click += async delegate { await Logout(); };
        accountMenuItem.Items.Add(portal);
        accountMenuItem.Items.Add(logout);
        accountMenu.Items.Add(accountMenuItem);
        DockPanel.SetDock(accountMenu, Dock.Right); accountBar.Children.Add(accountMenu); accountBar.Children.Add(account); top.Children.Add(accountBar);
        var toolbar = new DockPanel { Margin = new Thickness(0, 3, 0, 5) };
        refresh = Ui.Button("↻"); refresh.ToolTip = "רענון · F5"; refresh.Click += async delegate { await Refresh(); }; DockPanel.SetDock(refresh, Dock.Left); toolbar.Children.Add(refresh);
        search = new TextBox { Padding = new Thickness(10, 7, 10, 7), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "חיפוש מחשב או ארגון · Ctrl+F", FlowDirection = FlowDirection.RightToLeft };
        AutomationProperties.SetName(search, "חיפוש מחשב או ארגון");
        var clearSearch = Ui.Button("×"); clearSearch.ToolTip = "ניקוי חיפוש"; clearSearch.Click += delegate { search.Clear(); search.Focus(); };
        DockPanel.SetDock(clearSearch, Dock.Right); toolbar.Children.Add(clearSearch);
        var searchHost = new Grid(); searchHost.Children.Add(search);
        // The placeholder overlays the search box in the same Grid cell. Hit testing is turned off
        // on it so clicks go through to the TextBox. The handler below shows it only while the box
        // is empty.
        var placeholder = Ui.Text("חיפוש מחשב או ארגון", 13); placeholder.Foreground = Ui.Muted; placeholder.FlowDirection = FlowDirection.RightToLeft; placeholder.Margin = new Thickness(12, 0, 12, 0); placeholder.IsHitTestVisible = false; searchHost.Children.Add(placeholder);
        search.TextChanged += (sender, args) => placeholder.Visibility = string.IsNullOrEmpty(search.Text) ? Visibility.Visible : Visibility.Collapsed;
        toolbar.Children.Add(searchHost);
        top.Children.Add(toolbar);
        var filters = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 6, 0, 10) };
        onlineOnly = new CheckBox { Content = "זמינים בלבד", Margin = new Thickness(0, 0, 0, 0) };
        favoritesOnly = new CheckBox { Content = "מועדפים", Margin = new Thickness(18, 0, 0, 0) };
        filters.Children.Add(onlineOnly); filters.Children.Add(favoritesOnly); top.Children.Add(filters);
        MenuItem viewMenu = new MenuItem { Header = "תצוגה" };
        // Builds two items, one to expand all groups and one to collapse them. Each closure
        // captures its own copy of the loop variable. Only tree items that have children are
        // changed, so the empty-state row is skipped.
        foreach (bool expand in new[] { true, false }) {
            MenuItem item = new MenuItem { Header = expand ? "פתיחת כל הקבוצות" : "סגירת כל הקבוצות" };
            item.Click += (sender, args) => { foreach (TreeViewItem group in tree.Items.OfType<TreeViewItem>().Where(x => x.HasItems)) group.IsExpanded = expand; };
            viewMenu.Items.Add(item);
        }
        // The view submenu is put first in the account drop-down, ahead of the account item.
        accountMenu.Items.Insert(0, viewMenu);
        var footer = new StackPanel { Margin = new Thickness(12, 4, 12, 12), FlowDirection = FlowDirection.RightToLeft };
        var footerCard = new Border { Child = footer, Background = Brushes.White, CornerRadius = new CornerRadius(24), BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Margin = new Thickness(14, 10, 14, 14) }; DockPanel.SetDock(footerCard, Dock.Bottom); shell.Children.Add(footerCard);
        feedback = Ui.Text("", 12); feedback.Foreground = Ui.Muted; feedback.Margin = new Thickness(0, 0, 0, 5); footer.Children.Add(feedback);
        selection = Ui.Text("בחרו מחשב כדי להתחבר", 13); selection.Margin = new Thickness(6, 10, 6, 6); footer.Children.Add(selection);
        connect = Ui.Button("התחברות"); connect.Height = 42; connect.Background = Ui.Blue; connect.Foreground = Brushes.White; connect.IsEnabled = false; connect.Click += delegate { ConnectSelected(); }; footer.Children.Add(connect);
        summary = Ui.Text("", 12); summary.Foreground = Ui.Muted; summary.Margin = new Thickness(0, 6, 0, 0); footer.Children.Add(summary);
        tree = new TreeView { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(10), HorizontalContentAlignment = HorizontalAlignment.Stretch }; shell.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(24), BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Margin = new Thickness(14, 0, 14, 0), Child = tree });
        ScrollViewer.SetHorizontalScrollBarVisibility(tree, ScrollBarVisibility.Disabled);
        tree.SelectedItemChanged += (sender, args) => UpdateSelection();
        // A double click connects only when it lands inside a computer row and not on one of the
        // row's buttons. FindRow returns null for group headers, buttons and empty space.
        tree.MouseDoubleClick += (sender, args) => { if (FindRow(args.OriginalSource as DependencyObject) != null) { ConnectSelected(); args.Handled = true; } };
        tree.KeyDown += (sender, args) => { if (args.Key == Key.Return) { ConnectSelected(); args.Handled = true; } };
        // A second TextChanged handler on search, so every keystroke both updates the placeholder
        // and rebuilds the filtered tree.
        search.TextChanged += (sender, args) => BuildTree();
        // Each filter box rebuilds the tree on both Checked and Unchecked, because CheckBox raises
        // these as separate events.
        onlineOnly.Checked += (sender, args) => BuildTree(); onlineOnly.Unchecked += (sender, args) => BuildTree(); favoritesOnly.Checked += (sender, args) => BuildTree(); favoritesOnly.Unchecked += (sender, args) => BuildTree();
        BuildTree();
        L.Apply(this);
    }
    /// <summary>
    /// The shortcuts apply only while a user is logged in, since search and refresh are created in
    /// ShowComputers. Ctrl+F needs Control alone, so Ctrl+Shift+F is ignored.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (client == null) return;
        if (e.Key == Key.F5) { Refresh(); e.Handled = true; }
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { search.Focus(); search.SelectAll(); e.Handled = true; }
    }
    /// <summary>
    /// Walks up from the element that raised an event until it reaches the tree. A TreeViewItem
    /// counts only if its Tag is a Computer, and reaching a Button first yields null. Visual
    /// parents are used for Visuals. Logical parents are used otherwise, for content elements such
    /// as a Run inside a TextBlock, which have no visual parent.
    /// </summary>
    private TreeViewItem FindRow(DependencyObject source) {
        while (source != null && source != tree) {
            if (source is TreeViewItem item) return item.Tag is Computer ? item : null;
            if (source is Button) return null;
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        return null;
    }
    private Computer Selected() { var item = tree == null ? null : tree.SelectedItem as TreeViewItem; return item == null ? null : item.Tag as Computer; }
    /// <summary>
    /// Favorites are stored as server address, user id and device id joined by a bar. For example,
    /// address A, user 7 and device abc give A|7|abc, so the same device id under another server or
    /// account is a separate favorite.
    /// </summary>
    private string FavoriteKey(Computer d) { return client.Address + "|" + user.id + "|" + d.id; }
    /// <summary>
    /// Connect is enabled only for a selected computer that is online. With nothing selected, or
    /// with the empty-state row selected, the button and label fall back to the prompt text.
    /// </summary>
    private void UpdateSelection() { Computer d = Selected(); connect.IsEnabled = d != null && d.Online; connect.Content = d == null ? "התחברות" : d.Online ? "התחברות למחשב" : "המחשב אינו זמין"; selection.Text = d == null ? "בחרו מחשב כדי להתחבר" : (d.name ?? "מחשב") + " · " + (d.Online ? "חיבור בהתאם למדיניות הפריסה" : "בדקו שהמחשב ער ושה-Agent פועל"); }
    /// <summary>
    /// Depth-first search that returns the first descendant of type T. Each child is checked before
    /// its subtree and siblings are visited in order. BuildTree uses it to reach the ScrollViewer
    /// inside the TreeView template.
    /// </summary>
    private static T FindVisual<T>(DependencyObject root) where T : DependencyObject {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            T found = child as T;
            if (found != null) return found;
            found = FindVisual<T>(child);
            if (found != null) return found;
        }
        return null;
    }
    /// <summary>
    /// Rebuilds the whole tree from computers on each filter change, refresh or favorite toggle.
    /// The scroll offset and the selected computer are saved first and restored by id afterwards,
    /// so a rebuild does not make the list jump or lose its selection.
    /// </summary>
    private void BuildTree() {
        if (tree == null || treeBuilding) return;
        treeBuilding = true;
        var scroller = FindVisual<ScrollViewer>(tree);
        double offset = scroller == null ? 0 : scroller.VerticalOffset;
        var selected = Selected();
        string query = search.Text.Trim();
        // Clearing items can change the selection. That runs UpdateSelection, which is harmless
        // here because selected was saved above.
        tree.Items.Clear();
        // A computer is shown only if it passes all three filters. If online-only is on, it must
        // be online. If favorites-only is on, its key must be in Favorites. If the query is not
        // empty, it must appear in the name or the group as a case-insensitive substring in the
        // current culture. A null name is matched as an empty string.
        var shown = computers.Where(d => (onlineOnly.IsChecked != true || d.Online) && (favoritesOnly.IsChecked != true || preferences.Favorites.Contains(FavoriteKey(d))) && (string.IsNullOrEmpty(query) || (d.name ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 || d.Group.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();
        // Groups are sorted by key, and inside a group online computers come first, then names in
        // order. For example, A online, B offline and C online in one group are listed as A, C, B.
        foreach (var group in shown.GroupBy(d => d.Group).OrderBy(g => g.Key)) {
            string key = group.Key;
            var visibleGroup = Ui.Text(key + "  (" + group.Count() + ")", 14); visibleGroup.FontWeight = FontWeights.SemiBold; visibleGroup.Foreground = new SolidColorBrush(Color.FromRgb(45, 64, 87)); visibleGroup.FlowDirection = L.ContentFlow(key);
            // IsExpanded is set from the collapsed set before the handlers are attached, so
            // building the item records nothing. The handlers below ignore events while
            // treeBuilding is true, so only user clicks change the set.
            var entry = new TreeViewItem { Header = visibleGroup, IsExpanded = !collapsed.Contains(key), Padding = new Thickness(1, 7, 1, 7) };
            entry.Collapsed += (sender, e) => { if (!treeBuilding) collapsed.Add(key); };
            entry.Expanded += (sender, e) => { if (!treeBuilding) collapsed.Remove(key); };
            foreach (var d in group.OrderByDescending(x => x.Online).ThenBy(x => x.name)) {
                var row = new Grid { Margin = new Thickness(6, 7, 6, 7), MinHeight = 42 };
                foreach (var width in new GridLength[]{GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto}) row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
                var monitor = Monitor(d.Online); row.Children.Add(monitor);
                var favorite = Ui.Button(preferences.Favorites.Contains(FavoriteKey(d)) ? "★" : "☆");
                // Toggles the favorite key, tries to save, and rebuilds the tree whether or not
                // the save worked. The in-memory set is already changed, so the star and the
                // favorites filter reflect the click even if the save fails. Focusable is off so
                // clicking the star does not take focus from the tree row.
                favorite.BorderThickness = new Thickness(0); favorite.Background = Brushes.Transparent; favorite.Foreground = preferences.Favorites.Contains(FavoriteKey(d)) ? Brushes.DarkGoldenrod : Ui.Muted; favorite.Padding = new Thickness(5); favorite.ToolTip = "הוספה או הסרה ממועדפים"; favorite.Focusable = false; favorite.Click += (s, args) => { string favoriteKey = FavoriteKey(d); if (preferences.Favorites.Contains(favoriteKey)) preferences.Favorites.Remove(favoriteKey); else preferences.Favorites.Add(favoriteKey); try { preferences.Save(); } catch { feedback.Text = "לא ניתן לשמור מועדפים"; } BuildTree(); args.Handled = true; }; Grid.SetColumn(favorite, 1); row.Children.Add(favorite);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0) };
                var nameText = Ui.Text(d.name ?? L.T("מחשב", "Computer"), 14); nameText.FlowDirection = L.ContentFlow(d.name); nameText.TextWrapping = TextWrapping.NoWrap; nameText.TextTrimming = TextTrimming.CharacterEllipsis; nameText.Foreground = d.Online ? new SolidColorBrush(Color.FromRgb(28, 70, 115)) : Ui.Muted;
                text.Children.Add(nameText);
                var stateText = Ui.Text(d.Online ? "זמין" : "לא זמין", 11); stateText.Foreground = d.Online ? Brushes.SeaGreen : Ui.Muted;
                text.Children.Add(stateText);
                Grid.SetColumn(text, 2); row.Children.Add(text);
                // The selection is restored by comparing ids, because the refreshed list holds new
                // Computer objects.
                var computerRow = new TreeViewItem { Header = row, Tag = d, ToolTip = (d.os ?? "") + "\nAgent " + d.agent_version, Padding = new Thickness(0), IsSelected = selected != null && selected.id == d.id };
                ContextMenu actions = new ContextMenu();
                // This local connect shadows the field of the same name, so the context menu item
                // does not touch the footer button.
                MenuItem connect = new MenuItem { Header = "התחברות", IsEnabled = d.Online };
                connect.Click += delegate { Open(d); };
                MenuItem details = new MenuItem { Header = "פרטי מחשב · שינוי שם וקבוצה" };
                details.Click += async (s, a) => await DetailsDialog(d);
                actions.Items.Add(connect);
                actions.Items.Add(details);
                computerRow.ContextMenu = actions;
                Button open = Ui.Button("↗"); open.ToolTip = "התחברות"; open.IsEnabled = d.Online; open.Padding = new Thickness(8, 4, 8, 4); open.Background = Brushes.Transparent; open.BorderThickness = new Thickness(0); Grid.SetColumn(open, 3); row.Children.Add(open);
                // The row buttons select their row before acting and mark the click handled, so
                // the click does not also reach the TreeViewItem.
                open.Click += (sender, args) => { computerRow.IsSelected = true; Open(d); args.Handled = true; };
                Button menu = Ui.Button("⋯"); menu.ToolTip = "פעולות ופרטי מחשב"; menu.Padding = new Thickness(8, 4, 8, 4); menu.Background = Brushes.Transparent; menu.BorderThickness = new Thickness(0); Grid.SetColumn(menu, 4); row.Children.Add(menu);
                // The shared context menu is opened from the ellipsis button by placing it under
                // that button.
                menu.Click += (sender, args) => { computerRow.IsSelected = true; actions.PlacementTarget = menu; actions.IsOpen = true; args.Handled = true; };
                entry.Items.Add(computerRow);
            }
            tree.Items.Add(entry);
        }
        // Picks one of two placeholder messages. One is for an account with no computers at all.
        // The other is for an account whose computers are all hidden by the filters.
        if (shown.Count == 0) tree.Items.Add(new TreeViewItem { Header = Ui.Text(computers.Count == 0 ? "אין עדיין מחשבים\nלחצו על הוספת מחשב, צרו קוד פריסה והזינו אותו ב-Agent." : "אין תוצאות\nנסו שם אחר או בטלו את הסינון.", 14), IsEnabled = false, Padding = new Thickness(12, 24, 12, 24) });
        // The first count is the rows shown after filtering and the online count covers the whole
        // list. For example, ten computers with four online and a filter showing three give three
        // shown and four available.
        summary.Text = shown.Count + " מחשבים מוצגים · " + computers.Count(d => d.Online) + " זמינים"; UpdateSelection();
        treeBuilding = false;
        // The layout is updated first so the new items have a height. Without this, scrolling to
        // the old offset would be clamped to the empty content.
        if (scroller != null) { tree.UpdateLayout(); scroller.ScrollToVerticalOffset(offset); }
        L.Apply(tree);
    }
    /// <summary>
    /// Draws a small monitor icon from three borders stacked vertically: a screen, a stand and a
    /// base. The screen is blue when the computer is online and grey otherwise.
    /// </summary>
    private FrameworkElement Monitor(bool online) {
        Border screen = new Border { Width = 29, Height = 20, CornerRadius = new CornerRadius(2), Background = online ? Ui.Blue : new SolidColorBrush(Color.FromRgb(178, 188, 200)), BorderBrush = online ? Ui.Blue : Ui.Muted, BorderThickness = new Thickness(2), Margin = new Thickness(3, 0, 3, 0) };
        StackPanel stack = new StackPanel { Width = 38, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(screen);
        stack.Children.Add(new Border { Width = 3, Height = 4, Background = Ui.Muted });
        stack.Children.Add(new Border { Width = 17, Height = 2, Background = Ui.Muted });
        return stack;
    }
    /// <summary>
    /// Skips the call if a refresh is already running, nobody is logged in or the window is
    /// closing. The generation and client are saved before the await, so a logout or new login
    /// during the call makes every branch below do nothing.
    /// </summary>
    private async Task Refresh() {
        if (loading || client == null || closing) return; loading = true; refresh.IsEnabled = false;
        int current = generation; Client api = client;
        try {
            Dashboard dashboard = await api.Send<Dashboard>("/api/dashboard"); if (current != generation || closing) return;
            // Only the device list is replaced from the dashboard. The user shown in the header
            // stays as set at login.
            computers = (dashboard.devices ?? new Computer[0]).ToList(); BuildTree(); feedback.Text = "עודכן ב־" + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (ApiException e) { if (current != generation || closing) return; if (e.Status == 401) { foreach (var session in sessions.Values.ToArray()) session.ShutdownAndStop(); ShowLogin(); } else { feedback.Text = e.Message; foreach (var d in computers) d.status = "offline"; BuildTree(); } }
        catch (Exception e) { if (current == generation && !closing) { feedback.Text = "אין קשר לשרת · נסו לרענן. " + e.Message; foreach (var d in computers) d.status = "offline"; BuildTree(); } }
        finally { loading = false; if (refresh != null) refresh.IsEnabled = true; }
    }
    /// <summary>
    /// Makes an owned, centered window that shares the main background and layout direction, with
    /// the panel wrapped in a vertical scroll viewer. L.Apply runs after Content is set, so it
    /// reaches the panel's controls.
    /// </summary>
    private Window SettingsWindow(string title, StackPanel panel) {
        Window window = new Window { Owner = this, Title = L.Translate(title), Width = 540, Height = 680, MinHeight = 450, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, FlowDirection = L.Flow }; Ui.Apply(window);
        panel.Margin = new Thickness(24); window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        L.Apply(window);
        return window;
    }
    /// <summary>
    /// Adds a label and a text box to the panel in that order and returns the box. A null value
    /// becomes an empty box.
    /// </summary>
    private TextBox EditField(StackPanel panel, string label, string value) {
        panel.Children.Add(Ui.Text(label, 13));
        TextBox box = new TextBox { Text = value ?? "", Margin = new Thickness(0, 6, 0, 16) };
        panel.Children.Add(box);
        return box;
    }
    /// <summary>
    /// The details are fetched before any window is built. A failed request, or a reply without the
    /// notes, connectionMode or metadata keys that the Dictionary indexer reads, ends in the outer
    /// catch as a message box.
    /// </summary>
    private async Task DetailsDialog(Computer d) {
        try {
            var details = await client.Send<Dictionary<string, object>>("/api/device-details", new { id = d.id });
            var panel = new StackPanel();
            var window = SettingsWindow("הגדרות מחשב · " + d.name, panel);
            var heading = Ui.Text(d.name, 24); heading.Foreground = Ui.Blue; panel.Children.Add(heading);
            var name = EditField(panel, "שם לתצוגה (לא משנה את שם Windows)", d.name);
            name.MaxLength = 120;
            panel.Children.Add(Ui.Text("קבוצה בארגון הנוכחי · בחרו או הקלידו קבוצה חדשה", 13));
            var group = new ComboBox { IsEditable = true, Text = d.group_name ?? "General" };
            // Group suggestions are the distinct group names already used in the same
            // organization, with a null name shown as General. The box is editable, so a new name
            // can still be typed.
            group.ItemsSource = computers.Where(x => x.organization_id == d.organization_id).Select(x => x.group_name ?? "General").Distinct().OrderBy(x => x).ToArray();
            group.Margin = new Thickness(0, 6, 0, 16); panel.Children.Add(group);
            var notes = EditField(panel, "הערות", Convert.ToString(details["notes"]));
            notes.MaxLength = 2000; notes.AcceptsReturn = true; notes.Height = 70;
            panel.Children.Add(Ui.Text("מצב: " + (d.Online ? "מחובר" : "לא מחובר") + "\nAgent: " + d.agent_version + "\nנראה לאחרונה: " + d.last_seen + "\nמדיניות: " + (Convert.ToString(details["connectionMode"]) == "unattended" ? "ללא אישור בכל חיבור — בכפוף להפעלה מקומית" : "אישור בכל חיבור"), 13));
            var metadata = details["metadata"] as Dictionary<string, object>;
            // The keys array and the headings array are matched by index, so both must keep the
            // same length and order. Each has eleven entries.
            var keys = new[] { "deviceName", "osVersion", "wanIp", "lanIp", "loggedInUser", "idleSeconds", "uptimeSeconds", "unattendedEnabled", "connectionStarted", "connectionEnded", "connectionUser" };
            var headings = new[] { "שם Windows", "מערכת הפעלה", "כתובת WAN", "כתובת LAN", "משתמש מחובר", "חוסר פעילות (שניות)", "זמן מאז הפעלת המערכת (שניות)", "גישה ללא אישור מופעלת מקומית", "תחילת חיבור אחרון", "סיום שדווח", "המשתמש שהתחבר" };
            for (int i = 0; i < keys.Length; i++) {
                // If metadata is missing or is not a string-to-object dictionary, the as cast
                // gives null, the TryGetValue call is skipped and every line shows the
                // not-reported text.
                object value = null; metadata?.TryGetValue(keys[i], out value);
                panel.Children.Add(Ui.Text(headings[i] + ": " + (value == null ? "לא דווח — נדרש Agent מעודכן" : Convert.ToString(value)), 12));
            }
            var error = Ui.Text("", 12); panel.Children.Add(error);
            var save = Ui.Button("שמירת שם, קבוצה והערות"); panel.Children.Add(save);
            save.Click += async delegate {
                save.IsEnabled = false;
                // On success the dialog closes and the list refreshes, so a renamed or regrouped
                // computer moves in the tree. On failure the dialog stays open with the message
                // and the button is enabled again.
                try { await client.Send<Reply>("/api/device-update", new { id = d.id, name = name.Text, groupName = group.Text, notes = notes.Text }); window.Close(); await Refresh(); }
                catch (Exception e) { error.Text = e.Message; }
                finally { save.IsEnabled = true; }
            };
            window.ShowDialog();
        } catch (Exception exception) { MessageBox.Show(this, exception.Message, L.T("פרטי מחשב", "Computer details")); }
    }
    /// <summary>
    /// Creates one-time enrollment codes. When attendedSupport is true, the SOS menu path forces
    /// the attended mode and disables the unattended option. The client and generation are saved
    /// first. Both the dashboard load and code creation stop if the account changed in the
    /// meantime.
    /// </summary>
    private async Task DeploymentDialog(bool attendedSupport = false) {
        if (client == null) return;
        Client api = client; int current = generation;
        try {
            DeploymentDashboard dashboard = await api.Send<DeploymentDashboard>("/api/dashboard");
            if (current != generation || client != api) return;
            StackPanel panel = new StackPanel();
            Window w = SettingsWindow("הוספת מחשב · קוד פריסה", panel);
            panel.Children.Add(Ui.Text("רישום מחשב חדש", 24));
            panel.Children.Add(Ui.Text("1. התקינו Agent במחשב שאליו רוצים להתחבר.", 13));
            var download = Ui.Button("הורדת חבילת Windows והמתקין");
            // The download opens the server address plus a bundle path through the shell. An error
            // is shown over the deployment window, not the main one.
            download.Click += (s, a) => { try { Process.Start(new ProcessStartInfo(api.Address + "/get/bundle") { UseShellExecute = true }); } catch (Exception e) { MessageBox.Show(w, e.Message); } };
            panel.Children.Add(download);
            panel.Children.Add(Ui.Text("כתובת שרת: " + api.Address + "\nעדכון Agent קיים שומר על הרישום ואינו דורש קוד חדש.", 13));
            panel.Children.Add(Ui.Text("2. בחרו ארגון עם מקום פנוי וקבוצת יעד.", 13));
            // Only organizations that allow enrollment are offered. The combo shows
            // DeploymentLabel, its value is id and the first entry is preselected. With none left,
            // the create button stays disabled and the status explains why.
            var orgs = (dashboard.organizations ?? new Organization[0]).Where(o => o.CanEnroll).ToArray();
            var organization = new ComboBox { ItemsSource = orgs, DisplayMemberPath = "DeploymentLabel", SelectedValuePath = "id", Margin = new Thickness(0, 10, 0, 12) }; organization.SelectedIndex = 0;
            panel.Children.Add(organization);
            var group = EditField(panel, "קבוצת יעד", "General"); group.MaxLength = 120;
            var unattended = new CheckBox { Content = "ללא אישור בכל חיבור (Unattended)", IsChecked = false, IsEnabled = !attendedSupport, Margin = new Thickness(0, 8, 0, 12) };
            panel.Children.Add(unattended);
            panel.Children.Add(Ui.Text(attendedSupport ? "SOS: local approval is required for every connection. Install the Agent and enter the one-time code on the target computer. This is not an installation-free support tool." : "Approval is required by default. Unattended access also requires explicit consent on the target computer. Lock-screen and pre-sign-in access require the approved machine-service Agent.", 13));
            TextBox result = new TextBox { IsReadOnly = true, Margin = new Thickness(0, 16, 0, 6), FlowDirection = FlowDirection.LeftToRight }; panel.Children.Add(result);
            TextBlock status = Ui.Text(orgs.Length == 0 ? "אין ארגון פעיל עם מכסה פנויה. פנו למנהל המערכת." : "", 13); panel.Children.Add(status);
            Button copy = Ui.Button("העתקת קוד"); copy.IsEnabled = false; copy.Click += (s, a) => { try { Clipboard.SetText(result.Text); status.Text = "הקוד הועתק. הזינו אותו ב-Agent במחשב היעד."; } catch { status.Text = "לא ניתן להעתיק כרגע. סמנו את הקוד והעתיקו ידנית."; } };
            panel.Children.Add(copy);
            Button create = Ui.Button("יצירת קוד חד־פעמי ל־24 שעות"); create.IsEnabled = orgs.Length > 0; panel.Children.Add(create);
            create.Click += async delegate {
                create.IsEnabled = false;
                try {
                    // The account is checked again before each request, since the dialog can stay
                    // open across a logout. The selected item's CanEnroll is read again before
                    // sending.
                    if (current != generation || client != api) throw new Exception("החשבון השתנה. סגרו את החלון והיכנסו מחדש.");
                    if (organization.SelectedValue == null || string.IsNullOrWhiteSpace(group.Text)) throw new Exception("בחרו ארגון והזינו שם קבוצה.");
                    var selected = organization.SelectedItem as Organization;
                    if (selected == null || !selected.CanEnroll) throw new Exception("בחרו ארגון והזינו שם קבוצה.");
                    // The unattended mode is sent only when the checkbox is ticked and this is not
                    // the SOS path. In every other case the request asks for attended mode.
                    var token = await api.Send<Dictionary<string, object>>("/api/deployment-tokens", new { organizationId = selected.id, connectionMode = !attendedSupport && unattended.IsChecked == true ? "unattended" : "attended", groupName = group.Text.Trim() });
                    if (current != generation || client != api) return;
                    result.Text = Convert.ToString(token["code"]);
                    // The expiry is shown in local time in the short general format when it parses
                    // as a date. Otherwise the server's text is shown unchanged.
                    DateTime expires; string output = DateTime.TryParse(Convert.ToString(token["expiresAt"]), out expires) ? expires.ToLocalTime().ToString("g") : Convert.ToString(token["expiresAt"]);
                    status.Text = "בתוקף עד " + output + " · לשימוש אחד בלבד.\nקבוצה: " + Convert.ToString(token["group"]) + " · " + (Convert.ToString(token["connectionMode"]) == "unattended" ? "ללא אישור בכל חיבור" : "אישור בכל חיבור") + "\n3. הזינו את הקוד ב-Agent ואז רעננו את רשימת המחשבים.";
                    // After a code is issued the inputs are locked, so the shown code always
                    // matches the organization, group and mode shown next to it.
                    copy.IsEnabled = true; result.SelectAll(); result.Focus(); organization.IsEnabled = group.IsEnabled = unattended.IsEnabled = false;
                }
                catch (Exception e) { status.Text = e.Message; create.IsEnabled = true; }
            };
            w.ShowDialog();
        } catch (Exception e) { MessageBox.Show(this, e.Message, L.T("הוספת מחשב", "Add computer")); }
    }
    /// <summary>
    /// Connects to the selected computer when there is one. Group headers and an empty selection do
    /// nothing.
    /// </summary>
    private void ConnectSelected() { Computer d = Selected(); if (d != null) Open(d); }
    private async void Open(Computer d) {
        if (!d.Online) { feedback.Text = "המחשב אינו זמין כרגע"; return; }
        // A computer with a session window already open brings that window back from minimized or
        // hidden and asks it to reconnect if its session has ended. No second window is created.
        SessionWindow existing; if (sessions.TryGetValue(d.id, out existing)) { existing.Show(); existing.WindowState = WindowState.Normal; existing.Activate(); await existing.ReconnectIfEnded(); return; }
        // Any pending update notice is closed first, since updates are refused while sessions are
        // open.
        if (updateNotice != null) updateNotice.Close();
        // The session is registered before Show, and its Closed handler removes it. Because of
        // this, sessions.Count is an accurate open-session count for the update checks.
        SessionWindow window = new SessionWindow(client, d); sessions.Add(d.id, window); window.Closed += (sender, e) => sessions.Remove(d.id); window.Show();
    }
    /// <summary>
    /// The timer and all sessions are stopped before the view changes. The client is saved before
    /// ShowLogin clears the field. The logout request is sent last and any error is ignored, so the
    /// user lands on the login screen even when the server cannot be reached.
    /// </summary>
    private async Task Logout() {
        timer.Stop(); foreach (var session in sessions.Values.ToArray()) session.ShutdownAndStop();
        Client api = client; generation++; ShowLogin();
        try { await api.Send<Reply>("/api/logout", new object()); } catch { }
    }
    private MenuItem StyledMenuItem(string title) {
        return new MenuItem { Header = title, Foreground = Ui.Ink, Background = Brushes.White, Padding = new Thickness(14, 8, 14, 8), MinWidth = 230, MaxWidth = 320, MinHeight = 32, FlowDirection = FlowDirection.LeftToRight, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }
    /// <summary>
    /// The header is a TextBlock, which shows underscores literally, so the leading underscore of
    /// names like _File is trimmed instead of being treated as an access key.
    /// </summary>
    private MenuItem TopMenu(string title) {
        var text = new TextBlock { Text = title.TrimStart('_'), Foreground = Ui.Ink, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        return new MenuItem { Header = text, Foreground = Ui.Ink, Background = Brushes.Transparent, Padding = new Thickness(12, 7, 12, 7), MinWidth = 58, MinHeight = 36, FlowDirection = FlowDirection.LeftToRight, VerticalContentAlignment = VerticalAlignment.Center };
    }
    /// <summary>
    /// Translates the title, builds a styled item and runs the action on click. Both plain methods
    /// and async lambdas are passed in as Action.
    /// </summary>
    private MenuItem ActionItem(string title, Action action) {
        var item = StyledMenuItem(L.Translate(title));
        item.Click += (sender, args) => action();
        return item;
    }
    /// <summary>
    /// Builds the top menu bar. Its commands reuse the same handlers as the buttons, filters and
    /// shortcuts, so each action behaves the same from either place.
    /// </summary>
    private Menu BuildMainMenu() {
        var menu = new Menu { Background = Brushes.White, Foreground = Ui.Ink, Padding = new Thickness(8, 0, 8, 0), Height = 38, MinHeight = 38, FlowDirection = FlowDirection.LeftToRight, IsMainMenu = true, VerticalContentAlignment = VerticalAlignment.Center };
        var file = TopMenu("_File");
        file.Items.Add(ActionItem("התחברות למחשב הנבחר", ConnectSelected));
        file.Items.Add(ActionItem("הוספת מחשב", async () => await DeploymentDialog()));
        file.Items.Add(new Separator());
        file.Items.Add(ActionItem("יציאה מהחשבון", async () => await Logout()));
        file.Items.Add(ActionItem("סגירת התוכנה", Close));
        menu.Items.Add(file);

        var view = TopMenu("_View");
        view.Items.Add(ActionItem("רענון · F5", async () => await Refresh()));
        view.Items.Add(ActionItem("חיפוש · Ctrl+F", delegate { search.Focus(); search.SelectAll(); }));
        var online = new MenuItem { Header = L.Translate("זמינים בלבד"), IsCheckable = true };
        // The menu checks push their state into the filter checkboxes, and those checkboxes'
        // Checked and Unchecked handlers rebuild the tree.
        online.Click += (sender, args) => onlineOnly.IsChecked = online.IsChecked;
        var favorite = new MenuItem { Header = L.Translate("מועדפים בלבד"), IsCheckable = true };
        favorite.Click += (sender, args) => favoritesOnly.IsChecked = favorite.IsChecked;
        view.Items.Add(online); view.Items.Add(favorite);
        // When the View menu opens, its checks are synced from the filter checkboxes, because the
        // checkboxes can also be changed directly.
        view.SubmenuOpened += delegate { online.IsChecked = onlineOnly.IsChecked == true; favorite.IsChecked = favoritesOnly.IsChecked == true; };
        view.Items.Add(ActionItem("פתיחת כל הקבוצות", delegate { foreach (TreeViewItem group in tree.Items.OfType<TreeViewItem>()) group.IsExpanded = true; }));
        view.Items.Add(ActionItem("סגירת כל הקבוצות", delegate { foreach (TreeViewItem group in tree.Items.OfType<TreeViewItem>()) group.IsExpanded = false; }));
        menu.Items.Add(view);

        var sos = TopMenu("_SOS");
        sos.Items.Add(ActionItem("הנחיות לתמיכה באישור המשתמש", delegate {
            MessageBox.Show(this, L.Translate("לתמיכה עם אישור בכל חיבור: פתחו הוספת מחשב והשאירו את Unattended לא מסומן. הזינו את קוד הפריסה ב-Agent במחשב היעד. בקשת החיבור תציג את זהות המתחבר ותדרוש אישור מקומי.\n\nזו פריסה עם Agent מותקן, לא כלי SOS זמני ללא התקנה."), "Attended support");
        }));
        sos.Items.Add(ActionItem("יצירת קוד פריסה לתמיכה", async delegate { await DeploymentDialog(true); }));
        menu.Items.Add(sos);

        var accountMenu = TopMenu("_Account");
        accountMenu.Items.Add(ActionItem("פתיחת החשבון באתר", OpenPortal));
        accountMenu.Items.Add(ActionItem("שינוי סיסמת החשבון", async () => await ChangePasswordDialog()));
        accountMenu.Items.Add(ActionItem("מחיקת פרטי כניסה שמורים", delegate {
            try { preferences.ClearLogin(); feedback.Text = "Saved credentials removed"; }
            catch { MessageBox.Show(this, "Saved credentials could not be removed."); }
        }));
        accountMenu.Items.Add(ActionItem("יציאה מהחשבון", async () => await Logout()));
        menu.Items.Add(accountMenu);

        var windowMenu = TopMenu("_Window");
        // A placeholder item so the Window menu has a child and opens as a submenu. Its items are
        // replaced each time it opens.
        windowMenu.Items.Add(StyledMenuItem("Minimize Connect"));
        windowMenu.SubmenuOpened += delegate {
            windowMenu.Items.Clear();
            windowMenu.Items.Add(ActionItem("מזעור החלון", delegate { WindowState = WindowState.Minimized; }));
            // Only sessions that have not ended are listed. Each entry restores and activates its
            // window and uses the window title, or a generic label when the title is blank.
            SessionWindow[] activeSessions = sessions.Values.Where(x => x != null && !x.IsEnded).ToArray();
            windowMenu.Items.Add(new Separator { Margin = new Thickness(8, 4, 8, 4) });
            if (activeSessions.Length == 0) { MenuItem none = StyledMenuItem("No remote sessions are open"); none.IsEnabled = false; windowMenu.Items.Add(none); }
            foreach (SessionWindow session in activeSessions) {
                string title = string.IsNullOrWhiteSpace(session.Title) ? "Remote session" : session.Title;
                windowMenu.Items.Add(ActionItem(title, delegate { session.Show(); session.WindowState = WindowState.Normal; session.Activate(); }));
            }
        };
        menu.Items.Add(windowMenu);

        var help = TopMenu("_Help");
        help.Items.Add(ActionItem("קיצורי מקשים", delegate {
            MessageBox.Show(this, L.Translate("F5 — רענון מחשבים\nCtrl+F — חיפוש\nEnter / לחיצה כפולה — התחברות\nF11 — מסך מלא בחלון השליטה\nCtrl+Alt+Shift+Q — ניתוק\n\nהחלפת מסך, איכות, צ׳אט ולוח העתקה דורשים Agent עדכני."), "Help");
        }));
        help.Items.Add(ActionItem("Check for updates", async delegate { await CheckForUpdates(true); }));
        help.Items.Add(ActionItem("About Connect", delegate { ShowAbout(); }));
        menu.Items.Add(help);
        return menu;
    }
    private void ShowAbout() {
        UpdateAbout();
    }
    /// <summary>
    /// Opens the server address in the default browser through the shell. A missing handler or bad
    /// address ends in a message box.
    /// </summary>
    private void OpenPortal() {
        try { Process.Start(new ProcessStartInfo(client.Address) { UseShellExecute = true }); }
        catch (Exception e) { MessageBox.Show(this, e.Message, L.T("פתיחת האתר", "Open portal")); }
    }
    /// <summary>
    /// Checks locally that the new password has at least ten characters and that both entries match
    /// before sending the request. After a change, all sessions are stopped and the saved login is
    /// deleted, since its password no longer works. The three boxes are cleared again after the
    /// dialog closes, whether or not it succeeded.
    /// </summary>
    private async Task ChangePasswordDialog() {
        if (client == null) return;
        Client api = client; int current = generation;
        StackPanel panel = new StackPanel();
        Window window = SettingsWindow("שינוי סיסמת חשבון", panel);
        panel.Children.Add(Ui.Text("סיסמת חשבון Connect", 23));
        panel.Children.Add(Ui.Text("השינוי מנתק חיבורים מרחוק וכניסות ממכשירים אחרים. אינו משנה את סיסמת Windows.", 13));
        panel.Children.Add(Ui.Text("סיסמה נוכחית", 13)); PasswordBox previous = new PasswordBox { Margin = new Thickness(0, 6, 0, 16) }; panel.Children.Add(previous);
        panel.Children.Add(Ui.Text("סיסמה חדשה · לפחות 10 תווים", 13)); PasswordBox password = new PasswordBox { MaxLength = 256, Margin = new Thickness(0, 6, 0, 16) }; panel.Children.Add(password);
        panel.Children.Add(Ui.Text("אימות סיסמה חדשה", 13)); PasswordBox confirm = new PasswordBox { MaxLength = 256, Margin = new Thickness(0, 6, 0, 16) }; panel.Children.Add(confirm);
        var error = Ui.Text("", 13); panel.Children.Add(error);
        Button save = Ui.Button("עדכון סיסמה"); panel.Children.Add(save);
        save.Click += async delegate {
            save.IsEnabled = false;
            try {
                // The dialog is modal but async, so the account can change while it waits. The
                // check uses the client and generation saved when it opened.
                if (current != generation || client != api) throw new Exception("החשבון השתנה. סגרו חלון זה.");
                if (password.Password.Length < 10) throw new Exception("הזינו סיסמה חדשה באורך 10 תווים לפחות.");
                if (password.Password != confirm.Password) throw new Exception("הסיסמאות החדשות אינן תואמות.");
                await api.Send<Reply>("/api/change-password", new { currentPassword = previous.Password, newPassword = password.Password });
                previous.Clear(); password.Clear(); confirm.Clear();
                foreach (var session in sessions.Values.ToArray()) session.ShutdownAndStop();
                string message = "הסיסמה עודכנה. בכניסה הבאה השתמשו בסיסמה החדשה."; try { preferences.ClearLogin(); } catch { message += "\nלא ניתן למחוק את פרטי הכניסה הישנים מהדיסק. מחקו אותם מתפריט Account."; }
                // The confirmation is written to the main view only if the generation has not
                // moved. Otherwise feedback could belong to a different login.
                window.Close(); if (current == generation) feedback.Text = message;
            } catch (Exception e) { error.Text = e.Message; save.IsEnabled = true; }
        };
        window.ShowDialog();
        previous.Clear(); password.Clear(); confirm.Clear();
        await Task.FromResult(0);
    }
    /// <summary>
    /// Store builds return at once. Only one check runs at a time, and none runs while sessions are
    /// open. An automatic check fails silently, while a manual one reports every outcome. Closing
    /// and the session count are checked again after the network await, because either can change
    /// while it runs.
    /// </summary>
    private async Task CheckForUpdates(bool manual) {
        if (BuildInfo.MicrosoftStore) return;
        if (checkingUpdates || closing) return;
        if (sessions.Count > 0) { if (manual) MessageBox.Show(this, "Disconnect active sessions before updating.", "Connect updates"); return; }
        checkingUpdates = true;
        try {
            ReleaseInfo release = await updates.CheckAsync();
            if (closing || sessions.Count > 0) return;
            // Compares the release version with the version string built into this method, so the
            // up-to-date answer depends on that constant.
            if (!ReleasePolicy.Newer(release.version, "1.0.12")) {
                if (manual) MessageBox.Show(this, "You are up to date.\nInstalled: 1.0.12", "Connect updates");
                return;
            }
            // The notice is not modal. A new notice replaces any older one, so at most one is
            // open.
            if (updateNotice != null) updateNotice.Close();
            updateNotice = new Window { Title = "Connect update available", Width = 430, SizeToContent = SizeToContent.Height, ShowActivated = true, Owner = this, FontFamily = FontFamily, FontSize = 14, Background = Ui.Brush("#EFF6FC"), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var notice = new StackPanel { Margin = new Thickness(24) };
            var message = new TextBlock { Text = "Connect for Windows " + release.version + " is available.\nInstalled: 1.0.12\n\nChoose Update now to download, verify and install it. Saved account settings are kept, and Connect opens again when installation finishes.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
            notice.Children.Add(message);
            var install = Ui.Button("Update now"); var later = Ui.Button("Later");
            install.Click += async delegate {
                install.IsEnabled = later.IsEnabled = false; message.Text = "Downloading and verifying Connect " + release.version + "…";
                // The session count is checked again after the download, because a session may
                // have been opened while it ran. The installer is started with the quiet flag, and
                // closing is set before the application shuts down so that a late error cannot
                // write into the notice.
                try { string path = await updates.DownloadAsync(release); if (closing) return; if (sessions.Count > 0) throw new InvalidOperationException("Disconnect active sessions before updating."); message.Text = "Starting installation…"; updates.RunInstaller(path, "--quiet", false); closing = true; Application.Current.Shutdown(); }
                catch (Exception e) { if (!closing) { message.Text = "The update could not be installed.\n\n" + e.Message; install.IsEnabled = later.IsEnabled = true; } }
            };
            notice.Children.Add(install); later.Click += delegate { updateNotice.Close(); }; notice.Children.Add(later);
            updateNotice.Content = notice; updateNotice.Show();
        } catch {
            if (manual && !closing) MessageBox.Show(this, "Could not check for updates. Check your internet connection or visit connect.example/downloads.", "Connect updates");
        } finally { checkingUpdates = false; }
    }
    /// <summary>
    /// Shows a modal About box. In non-Store builds its check button closes the box first, so the
    /// update results appear with only the main window open.
    /// </summary>
    private void UpdateAbout() {
        Window dialog = new Window { Title = "About Connect", Owner = this, Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, FontFamily = FontFamily, FontSize = 14, Background = Ui.Brush("#EFF6FC") };
        StackPanel panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = BuildInfo.AboutText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20) });
        if (BuildInfo.MicrosoftStore) {
            panel.Children.Add(new TextBlock { Text = "Updates are installed through Microsoft Store.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        } else {
            Button check = Ui.Button("Check for updates");
            check.Click += async (sender, e) => {
                dialog.Close();
                await CheckForUpdates(true);
            };
            panel.Children.Add(check);
        }
        Button close = Ui.Button("Close");
        close.Click += (sender, e) => dialog.Close();
        panel.Children.Add(close);
        dialog.Content = panel;
        dialog.ShowDialog();
    }
}
}
