/*
 * Builds the broker sign-in and account-creation dialog. `Build` keeps the picker's working state
 * in shared locals: `kept`, `chosenKey`, `tileBrokers`, `matches`, `tiles` and `logos`. Its local
 * functions `populateTiles`, `chooseBroker` and `SelectTile` read and rewrite these locals
 * whenever the search text, the registry or the choice changes. The sign-in button sends `Login`
 * but always cancels the close. Handlers on the terminal state then react to session status, login
 * failures and registration outcomes, and they are removed when the dialog closes. A `Probe`
 * record in the dialog's `Tag` lets automation drive the picker through the same closures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Sylerex.Desktop.V1;

using JalroLia.State;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Windows.System;

namespace JalroLia;

/// <summary>
/// The Sign In / Create Account dialog. A broker picker (tiles plus a search over the
/// whole registry) sits above a two-tab Pivot. "Sign In" takes an account number and a
/// password and sends the login. "Create Account" takes email, password, name and account
/// type, plus mobile and country for a real account. The dialog stays open on a rejection
/// (<see cref="TerminalState.LoginFailedReceived"/>). It closes when the session reports
/// <see cref="SessionStatusChanged.Types.Status.Connected"/>.
/// </summary>
internal static class SignInDialog
{
    /// <summary>
    /// Fixed height of each search result row. With the results viewer capped at 128, four rows (4
    /// × 32 = 128) fit before the list starts to scroll.
    /// </summary>
    private const double ResultRowHeight = 32;

    /// <summary>
    /// One broker tile in the sign-in sheet's grid.
    /// </summary>
    private sealed class BrokerTile
    {
        /// <summary>
        /// Overlay drawn above the button with hit testing off, so clicks still reach the button.
        /// Its brush and thickness are what show the chosen state.
        /// </summary>
        private readonly Border _outline;
        /// <summary>
        /// The check mark is hidden by opacity 0 rather than collapsed, so its column keeps its
        /// width and the tile's text does not shift when the tile becomes chosen.
        /// </summary>
        private readonly Border _check;
        private readonly Button _button;
        /// <summary>
        /// Base accessible name. `SetChosen` appends ", selected" to it.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// `compact` is true when the grid has two columns. `choose` runs on every click of the
        /// tile's button.
        /// </summary>
        internal BrokerTile(BrokerDisplay broker, bool starred, bool compact, Action choose)
        {
            Broker = broker;
            Starred = starred;
            Caption = BrokerPicker.Caption(broker, compact);
            // For example, a broker name "A" with caption "B" gives the accessible name "A, B". An
            // empty caption leaves just "A".
            _name = Caption.Length > 0 ? broker.BrokerName + ", " + Caption : broker.BrokerName;
            // Compact tiles use a 32 logo and wide tiles a 40 logo, matching the smaller
            // `MinHeight` of 54 versus 60 below.
            Logo = new BrokerLogo(broker, compact ? 32 : 40);

            var logoLayer = new Grid { VerticalAlignment = VerticalAlignment.Center };
            logoLayer.Children.Add(Logo);
            // Only compact starred tiles get the corner star badge. Wide starred tiles show a
            // "Featured" tag beside the name instead. The negative margin pushes the badge 5 past
            // the logo's bottom-right corner.
            if (starred && compact)
            {
                logoLayer.Children.Add(new Border
                {
                    Width = 15,
                    Height = 15,
                    CornerRadius = new CornerRadius(7.5),
                    Background = ClassicUi.Brush("MxSurfaceChip"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, -5, -5),
                    Child = new Ico { Kind = "star", FontSize = 11 },
                });
                ToolTipService.SetToolTip(logoLayer, "Featured broker");
            }

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            var name = ClassicUi.Text(broker.BrokerName, 13, primary: true);
            // In two columns the name may wrap to two lines and then ends in an ellipsis, so a
            // long name cannot make one tile taller than two lines of text.
            if (compact)
            {
                name.TextWrapping = TextWrapping.Wrap;
                name.MaxLines = 2;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
            }
            if (starred && !compact)
            {
                // Caps the name so the "Featured" tag still fits beside it in the horizontal
                // header.
                name.MaxWidth = 240;
                var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                header.Children.Add(name);
                header.Children.Add(Tag("Featured", "MxWarningText", "star"));
                text.Children.Add(header);
            }
            else
                text.Children.Add(name);
            if (Caption.Length > 0)
                text.Children.Add(ClassicUi.Text(Caption, 11, tone: "MxSuccessText"));

            _check = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                Child = new Ico { Kind = "circle-check", Tone = "blue", FontSize = 18 },
            };
            // Three columns: the logo at auto width, the text filling the rest, and the check at
            // auto width on the right.
            var content = new Grid { ColumnSpacing = compact ? 10 : 12 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(text, 1);
            Grid.SetColumn(_check, 2);
            content.Children.Add(logoLayer);
            content.Children.Add(text);
            content.Children.Add(_check);

            var idle = ClassicUi.Brush("MxSurfaceChip");
            _button = new Button
            {
                Content = content,
                Background = idle,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                MinHeight = compact ? 54 : 60,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // The button's visual states take their background from these resource keys.
            // Overriding them on this button keeps the idle, hover and pressed colours in the
            // sheet's palette.
            _button.Resources["ButtonBackground"] = idle;
            _button.Resources["ButtonBackgroundPointerOver"] = ClassicUi.Brush("MxRowHover");
            _button.Resources["ButtonBackgroundPressed"] = ClassicUi.Brush("MxSurfaceRaised");
            // The automation id carries the broker key, so a tile can be found per broker.
            AutomationProperties.SetAutomationId(_button, "signin.broker.tile." + broker.BrokerKey);
            _button.Click += (_, _) => choose();

            _outline = new Border
            {
                CornerRadius = new CornerRadius(6),
                IsHitTestVisible = false,
            };
            // Single-cell grid: the outline is added after the button, so it is drawn on top of
            // it.
            Root = new Grid();
            Root.Children.Add(_button);
            Root.Children.Add(_outline);
            // Sets the initial border and accessible name. Without this call the outline has no
            // brush and the button has no name until the tile is first selected.
            SetChosen(false);
        }

        internal BrokerDisplay Broker { get; }
        internal BrokerLogo Logo { get; }
        internal Grid Root { get; }
        internal string Caption { get; }
        internal bool Starred { get; }
        internal bool Chosen { get; private set; }

        /// <summary>
        /// Called by `SelectTile` for every tile on each repaint. Each tile whose key matches the
        /// chosen key is marked and all others are cleared.
        /// </summary>
        internal void SetChosen(bool chosen)
        {
            Chosen = chosen;
            _outline.BorderBrush = ClassicUi.Brush(chosen ? "MxAccent" : "MxInputBorder");
            _outline.BorderThickness = new Thickness(chosen ? 1.5 : 1);
            _check.Opacity = chosen ? 1 : 0;
            AutomationProperties.SetName(_button, chosen ? _name + ", selected" : _name);
        }

        /// <summary>
        /// Invoking through the automation peer raises `Click` just as a user click does, so it
        /// reaches the same `choose` callback.
        /// </summary>
        internal void Press()
            => new ButtonAutomationPeer(_button).Invoke();
    }

    /// <summary>
    /// `besideForTests` replaces the current account and forces the "add beside" wording.
    /// Everything returned is wired up but not shown; the caller must show the dialog.
    /// </summary>
    internal static ContentDialog Build(MainWindow window, SavedAccount? besideForTests = null)
    {
        var state = window.State;
        // The account the sheet is opened beside: the test parameter or the current
        // account. A prefill without the test parameter is a plain sign-in; onboarding
        // has neither.
        var prefill = state.SignInPrefill;
        var besideAccount = besideForTests ?? state.CurrentAccount;
        // Example: a prefill plus a current account and no test parameter gives false, a plain
        // sign-in with the "Not now" close button. No prefill with a current account gives true,
        // the "Add an account" title and "Cancel".
        var besideCurrent = besideAccount is not null && (besideForTests is not null || prefill is null);
        // The title says what the sheet does: onboarding signs you in, the switcher's
        // forms ADD an account beside the current one.
        var signInTitle = besideCurrent ? "Add an account" : "Sign in to your broker";

        // Brokers kept on the sheet: the prefilled account's broker, then any picked
        // from the search.
        var kept = new List<BrokerDisplay>();
        // `kept` is handed to `BrokerPicker.Tiles` on every rebuild. Whatever is added here or by
        // a search pick stays in the tile set for the life of the dialog.
        if (prefill is not null)
            kept.Add(prefill.ToBroker());
        // The chosen broker is tracked by key only and resolved against the current tiles on each
        // use. It stays null with no prefill until the user picks one.
        var chosenKey = prefill?.BrokerKey;

        // BrokerPicker lays out the tiles from the featured, registry and kept brokers.
        IReadOnlyList<BrokerDisplay> tileBrokers = Array.Empty<BrokerDisplay>();
        // Replaced on each `populateTiles`. The Enter handler reads the latest `matches` to pick
        // the first result.
        IReadOnlyList<BrokerDisplay> matches = Array.Empty<BrokerDisplay>();
        var tiles = new List<BrokerTile>();
        // Holds the logos of the current tiles and result rows. It is cleared on each rebuild, so
        // the probe's `Logos` counts (total, address-backed, picture shown) describe only what the
        // last rebuild created.
        var logos = new List<BrokerLogo>();
        // A no-op until it is reassigned once the tabs exist. Only user picks through
        // `chooseBroker` call it, and those come after `Build` returns.
        Action afterSearchPick = () => { };
        var tileGrid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };

        // The search box filters every broker the registry has. The results are a
        // separate short list below: picking one ADDS it to the kept brokers.
        var brokerSearch = new TextBox
        {
            PlaceholderText = "Search all brokers…",
            FontSize = 12,
            Padding = new Thickness(30, 5, 6, 6),
        };
        AutomationProperties.SetAutomationId(brokerSearch, "signin.broker.search");
        AutomationProperties.SetName(brokerSearch, "Search all brokers");
        // The search icon is laid over the text box in the same cell with hit testing off. The
        // box's left padding of 30 keeps typed text clear of the icon at left margin 10.
        var searchWrap = new Grid();
        searchWrap.Children.Add(brokerSearch);
        searchWrap.Children.Add(new Ico
        {
            Kind = "search",
            Tone = "muted",
            FontSize = 14,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        });
        // Holds one `Button` per match, whose `Tag` is the broker key, plus possibly a "no match"
        // caption. The probe and the Down key consider only the buttons.
        var resultRows = new StackPanel();
        var resultFrame = new Border
        {
            BorderBrush = ClassicUi.Brush("MxInputBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Visibility = Visibility.Collapsed,
            // Cap the short list: more rows scroll rather than growing the dialog.
            Child = new ScrollViewer { MaxHeight = 128, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = resultRows },
        };
        var registryNote = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["MxTertiaryText"],
        };
        // Visible only when the registry source is `Unavailable` or the broker list is empty, as
        // set in `populateTiles`.
        var retryButton = new Button { Content = "Retry registry fetch", Visibility = Visibility.Collapsed };

        // Re-evaluated on every call, so after a rebuild it resolves `chosenKey` against the new
        // tile list.
        BrokerDisplay? chosenBroker() => BrokerPicker.Chosen(tileBrokers, chosenKey);

        void SelectTile()
        {
            var selected = chosenBroker();
            foreach (var tile in tiles)
                tile.SetChosen(tile.Broker.BrokerKey == selected?.BrokerKey);
        }

        // Rebuilds the whole picker from scratch. It runs once at start, on every search text
        // change, on registry changes reported by the state, and after a search pick.
        void populateTiles()
        {
            var query = brokerSearch.Text.Trim();
            // Featured brokers are marked only when the registry also has others.
            var markFeatured = state.Brokers.Count > state.FeaturedBrokers.Count;
            tileBrokers = BrokerPicker.Tiles(state.FeaturedBrokers, state.Brokers, kept);
            tiles.Clear();
            logos.Clear();
            tileGrid.Children.Clear();
            tileGrid.ColumnDefinitions.Clear();
            tileGrid.RowDefinitions.Clear();

            // One column for zero or one tile, otherwise two. For example, 5 tiles give 2 columns,
            // and rows are added at indices 0, 2 and 4, making 3 rows. Index 4 lands in row 2,
            // column 0.
            var columns = tileBrokers.Count > 1 ? 2 : 1;
            for (var column = 0; column < columns; column++)
                tileGrid.ColumnDefinitions.Add(new ColumnDefinition());

            for (var index = 0; index < tileBrokers.Count; index++)
            {
                var broker = tileBrokers[index];
                if (index % columns == 0)
                    tileGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // `compact` follows the column count, so a lone tile gets the wide layout.
                // `broker` is declared inside the loop body, so each click lambda captures its own
                // broker.
                var tile = new BrokerTile(broker, markFeatured && broker.IsFeatured, columns > 1, () => chooseBroker(broker));
                Grid.SetColumn(tile.Root, index % columns);
                Grid.SetRow(tile.Root, index / columns);
                tileGrid.Children.Add(tile.Root);
                tiles.Add(tile);
                logos.Add(tile.Logo);
            }
            tileGrid.Visibility = tileBrokers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // New tiles start unchosen, so the selection is reapplied after every rebuild.
            SelectTile();

            // The search runs over the whole registry, not just the tile set. A result may be a
            // broker that has no tile yet.
            matches = BrokerPicker.Search(state.Brokers, query);
            var selectedBroker = chosenBroker();
            resultRows.Children.Clear();
            foreach (var broker in matches)
            {
                // The chosen broker's result row is drawn bold with a check mark and gets ",
                // selected" in its accessible name.
                var (row, logo) = ResultRow(broker, broker.BrokerKey == selectedBroker?.BrokerKey,
                    () => chooseBroker(broker, fromSearch: true));
                resultRows.Children.Add(row);
                logos.Add(logo);
            }
            // The "no match" caption appears only for a non-empty query. With an empty query the
            // frame is collapsed anyway.
            if (query.Length > 0 && matches.Count == 0)
            {
                var none = ClassicUi.Caption("No broker matches your search.");
                none.Margin = new Thickness(10, 8, 10, 8);
                resultRows.Children.Add(none);
            }
            resultFrame.Visibility = query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The note says where the list came from; a missing registry offers a retry.
            var unavailable = state.RegistrySource == BrokerRegistryChanged.Types.Source.Unavailable
                || state.Brokers.Count == 0;
            // Cache and Unavailable always get a note. Any other source shows the featured hint
            // only while the query is empty and featured marking is on, and otherwise hides the
            // note.
            registryNote.Text = state.RegistrySource switch
            {
                BrokerRegistryChanged.Types.Source.Cache => "Broker list from the last successful fetch (registry unreachable).",
                BrokerRegistryChanged.Types.Source.Unavailable => "The broker registry is unavailable and no cached list exists.",
                _ => query.Length == 0 && markFeatured ? "Featured brokers shown. Search to see every broker." : "",
            };
            registryNote.Visibility = registryNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            retryButton.Visibility = unavailable ? Visibility.Visible : Visibility.Collapsed;
        }

        // Tile clicks pass `fromSearch` false. Result row clicks and Enter in the search box pass
        // true.
        void chooseBroker(BrokerDisplay broker, bool fromSearch = false)
        {
            // The key is set before any rebuild, so the rebuilt tiles and result rows already show
            // the new choice.
            chosenKey = broker.BrokerKey;
            if (fromSearch)
            {
                // A search pick is a NEW broker: keep it beside the others (deduped by
                // key) and clear the search. Picking a tile leaves them exactly as
                // they were.
                if (kept.All(k => k.BrokerKey != broker.BrokerKey))
                    kept.Add(broker);
                brokerSearch.Text = "";
                // Rebuilds so the newly kept broker appears as a tile and is marked chosen.
                populateTiles();
                // Moves focus to the credential field of the active tab.
                afterSearchPick();
            }
            else
                SelectTile();
        }

        brokerSearch.TextChanged += (_, _) => populateTiles();
        brokerSearch.KeyDown += (_, e) =>
        {
            // Enter with text in the box is always consumed here, even when nothing matches. Enter
            // in an empty box is left unhandled.
            if (e.Key == VirtualKey.Enter && brokerSearch.Text.Trim().Length > 0)
            {
                e.Handled = true;
                if (matches.Count > 0)
                    chooseBroker(matches[0], fromSearch: true);
            }
            else if (e.Key == VirtualKey.Down)
            {
                // Down moves keyboard focus to the first result button. The "no match" caption is
                // not a `Button`, so with no results the key is left unhandled.
                var first = resultRows.Children.OfType<Button>().FirstOrDefault();
                if (first is not null)
                {
                    e.Handled = true;
                    first.Focus(FocusState.Keyboard);
                }
            }
        };
        // First build runs before the form fields exist. `populateTiles` touches only the picker's
        // own controls.
        populateTiles();

        // A prefilled account number is also what steers the initial focus to the password box
        // when the dialog opens.
        var accountBox = new TextBox { Header = "Account number", PlaceholderText = "e.g. 100234", Text = prefill?.AccountNumber ?? "" };
        var passwordBox = new PasswordBox { Header = "Password" };

        // Whether this ring is active doubles as the "login in flight" flag, read by the tab
        // handler and the session status handler.
        var progress = new ProgressRing { IsActive = false, Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Left };
        // Shared by form validation, the disconnect message and login failure messages. Each path
        // overwrites the message.
        var errorBar = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false };

        var loginPanel = new StackPanel { Spacing = 10, MinWidth = 380 };
        loginPanel.Children.Add(accountBox);
        loginPanel.Children.Add(passwordBox);
        loginPanel.Children.Add(progress);

        var emailBox = new TextBox { Header = "Email", PlaceholderText = "you@example.com" };
        var registerPassword = new PasswordBox { Header = "Password" };
        var firstBox = new TextBox { Header = "First name" };
        var lastBox = new TextBox { Header = "Last name" };
        // On means Demo. It starts on, which matches mobile and country starting collapsed. The
        // toggle handler below keeps them in step afterwards.
        var demoToggle = new ToggleSwitch { Header = "Account type", OnContent = "Demo", OffContent = "Real", IsOn = true };
        var mobileBox = new TextBox { Header = "Mobile (real accounts)", Visibility = Visibility.Collapsed };
        var countryBox = new TextBox { Header = "Country (real accounts)", Visibility = Visibility.Collapsed };
        demoToggle.Toggled += (_, _) =>
        {
            mobileBox.Visibility = demoToggle.IsOn ? Visibility.Collapsed : Visibility.Visible;
            countryBox.Visibility = demoToggle.IsOn ? Visibility.Collapsed : Visibility.Visible;
        };
        var registerButton = new Button { Content = "Create Account", Background = (Brush)Application.Current.Resources["MxAccent"],
            Foreground = new SolidColorBrush(Colors.White) };
        var registerBusy = new ProgressRing { IsActive = false, Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Left };
        var registerResult = new InfoBar { IsOpen = false, IsClosable = false };

        var nameRow = new Grid { ColumnSpacing = 8 };
        nameRow.ColumnDefinitions.Add(new ColumnDefinition());
        nameRow.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(lastBox, 1);
        nameRow.Children.Add(firstBox);
        nameRow.Children.Add(lastBox);
        var registerPanel = new StackPanel { Spacing = 10, MinWidth = 380 };
        registerPanel.Children.Add(emailBox);
        registerPanel.Children.Add(registerPassword);
        registerPanel.Children.Add(nameRow);
        registerPanel.Children.Add(demoToggle);
        registerPanel.Children.Add(mobileBox);
        registerPanel.Children.Add(countryBox);
        registerPanel.Children.Add(registerButton);
        registerPanel.Children.Add(registerBusy);
        registerPanel.Children.Add(registerResult);

        // Index 0 is Sign In and index 1 is Create Account. Every `SelectedIndex` check in this
        // method depends on this order.
        var tabs = new Pivot();
        tabs.Items.Add(new PivotItem { Header = "Sign In", Content = loginPanel });
        tabs.Items.Add(new PivotItem { Header = "Create Account", Content = registerPanel });
        ClassicUi.EqualTabs(tabs);

        var body = new StackPanel { Spacing = 10, MinWidth = 380 };
        // besideAccount is non-null here because besideCurrent requires it.
        if (besideCurrent)
            body.Children.Add(new TextBlock
            {
                Text = "Signing in switches the terminal to the new account. "
                    + $"{besideAccount!.BrokerName} · {besideAccount.AccountNumber} stays saved under Accounts, and the terminal returns to it "
                    + "if this sign-in does not go through.",
                FontSize = 12,
                MaxWidth = 380,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["MxSecondaryText"],
            });
        // Order in the dialog body: broker label, tile grid (scrolling past 196), search box,
        // results, registry note, retry button, tabs, then the error bar.
        body.Children.Add(ClassicUi.Text("Broker", 12));
        body.Children.Add(new ScrollViewer
        {
            MaxHeight = 196,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = tileGrid,
        });
        body.Children.Add(searchWrap);
        body.Children.Add(resultFrame);
        body.Children.Add(registryNote);
        body.Children.Add(retryButton);
        body.Children.Add(tabs);
        body.Children.Add(errorBar);

        // The close button is "Cancel" when adding beside the current account and "Not now"
        // otherwise.
        var dialog = new ContentDialog
        {
            XamlRoot = window.Content.XamlRoot,
            RequestedTheme = window.DialogTheme,
            Title = signInTitle,
            PrimaryButtonText = "Sign In",
            CloseButtonText = besideCurrent ? "Cancel" : "Not now",
            DefaultButton = ContentDialogButton.Primary,
            Content = body,
        };
        dialog.Opened += (_, _) =>
        {
            // A prefilled account number puts the caret in the password; otherwise it
            // starts in the account field.
            (accountBox.Text.Length > 0 ? passwordBox : (Control)accountBox).Focus(FocusState.Programmatic);
        };
        // After a pick the focus moves to the credential field, so Enter submits the
        // sign-in instead of choosing another result.
        afterSearchPick = () =>
            (tabs.SelectedIndex == 0 ? accountBox : (Control)emailBox).Focus(FocusState.Programmatic);

        // The automation probe reaches the broker tiles and search results by broker key.
        dialog.Tag = new Probe(
            TileKeys: () => tiles.Select(t => t.Broker.BrokerKey).ToList(),
            ChosenKey: () => chosenBroker()?.BrokerKey,
            TileCaption: key => tiles.FirstOrDefault(t => t.Broker.BrokerKey == key)?.Caption ?? "",
            TileIsStarred: key => tiles.Any(t => t.Broker.BrokerKey == key && t.Starred),
            PickTile: key =>
            {
                // Returns false when the key is not among the current tiles. Otherwise it presses
                // the tile, which takes the same path as a click.
                var tile = tiles.FirstOrDefault(t => t.Broker.BrokerKey == key);
                if (tile is null)
                    return false;
                tile.Press();
                return true;
            },
            // A probe search is typed into the filter box, like a real user.
            Search: query => brokerSearch.Text = query,
            ResultKeys: () => resultFrame.Visibility != Visibility.Visible
                ? new List<string>()
                : resultRows.Children.OfType<Button>().Select(b => (string)b.Tag!).ToList(),
            PickResult: key =>
            {
                // Looks up the row by the broker key stored in its `Tag` and invokes it, which
                // runs `chooseBroker` as a search pick.
                var row = resultRows.Children.OfType<Button>().FirstOrDefault(b => (string)b.Tag! == key);
                if (row is null)
                    return false;
                new ButtonAutomationPeer(row).Invoke();
                return true;
            },
            Logos: () => (logos.Count, logos.Count(l => l.HasAddress), logos.Count(l => l.PictureShown)));

        tabs.SelectionChanged += (_, _) =>
        {
            // The primary button sends only the sign-in form, so it is disabled on the Create
            // Account tab and while a login is in flight. That tab uses its own button.
            dialog.IsPrimaryButtonEnabled = tabs.SelectedIndex == 0 && !progress.IsActive;
            dialog.Title = tabs.SelectedIndex == 0 ? signInTitle : "Create a broker account";
        };

        PropertyChangedEventHandler onState = (_, e) =>
        {
            // A registry change rebuilds the tiles and results, then re-resolves the chosen key
            // against them.
            if (e.PropertyName is nameof(TerminalState.Brokers) or nameof(TerminalState.RegistrySource))
                populateTiles();
            // Status changes matter only while this dialog has a login in flight. Otherwise they
            // are ignored.
            if (e.PropertyName == nameof(TerminalState.SessionStatus) && progress.IsActive)
            {
                // `Hide` closes the dialog without going through `PrimaryButtonClick`, so its
                // cancel does not apply. `Closed` then unsubscribes these handlers.
                if (state.SessionStatus == SessionStatusChanged.Types.Status.Connected)
                    dialog.Hide();
                else if (state.SessionStatus == SessionStatusChanged.Types.Status.Disconnected)
                {
                    progress.IsActive = false;
                    // Re-enabled only if the user is still on the Sign In tab.
                    dialog.IsPrimaryButtonEnabled = tabs.SelectedIndex == 0;
                    errorBar.Message = "Authentication failed — check the account number and password.";
                    errorBar.IsOpen = true;
                }
            }
            if (e.PropertyName == nameof(TerminalState.RegisterState))
            {
                var reg = state.RegisterState; // the observable outcome, not the call's return
                // A null state counts as not in flight: spinner off and button enabled.
                registerBusy.IsActive = reg?.InFlight == true;
                registerButton.IsEnabled = reg?.InFlight != true;
                if (reg is null || reg.InFlight)
                {
                    registerResult.IsOpen = false;
                }
                else if (reg.Succeeded)
                {
                    registerResult.Severity = InfoBarSeverity.Success;
                    registerResult.Message = "Account created — your trade account is " + reg.TradeAccount + "."
                        + (reg.Message.Length > 0 ? " " + reg.Message : "");
                    registerResult.IsOpen = true;
                    // On success the new trade account and the typed password fill the sign-in
                    // form, and switching to tab 0 lets the user send the login directly.
                    accountBox.Text = reg.TradeAccount;
                    passwordBox.Password = registerPassword.Password; // the broker returns no password
                    tabs.SelectedIndex = 0;
                }
                else
                {
                    registerResult.Severity = InfoBarSeverity.Error;
                    // The failure text comes from the state unchanged.
                    registerResult.Message = reg.FailureCopy;
                    registerResult.IsOpen = true;
                }
            }
        };
        // Example: "UNAUTHENTICATED" gives the wrong-credentials message. An unlisted code such as
        // "X" gives "Sign in failed (X).".
        Action<string?> onLoginFailed = code =>
        {
            progress.IsActive = false;
            // As after a disconnect, the primary button comes back only on the Sign In tab.
            dialog.IsPrimaryButtonEnabled = tabs.SelectedIndex == 0;
            errorBar.Message = code switch
            {
                "UNAUTHENTICATED" => "Wrong account number or password.",
                "UNAVAILABLE" => "The broker is unreachable right now — try again shortly.",
                _ => "Sign in failed (" + code + ").",
            };
            errorBar.IsOpen = true;
        };
        // These subscriptions outlive nothing but the dialog, because `Closed` removes both.
        state.PropertyChanged += onState;
        state.LoginFailedReceived += onLoginFailed;
        // When the state then raises a Brokers or RegistrySource change, `onState` rebuilds the
        // picker.
        retryButton.Click += (_, _) => state.RefreshBrokerRegistry();
        // Unsubscribing stops the shared state from calling into this dialog's controls after
        // close. Resetting the register state keeps a later dialog from showing an old outcome.
        // Both password fields are emptied.
        dialog.Closed += (_, _) =>
        {
            state.PropertyChanged -= onState;
            state.LoginFailedReceived -= onLoginFailed;
            state.ResetRegisterState();
            passwordBox.Password = "";
            registerPassword.Password = "";
        };

        // Only a broker, a non-blank email and a non-empty password are required. Names, mobile
        // and country are sent as typed, and mobile and country are sent even when hidden for a
        // demo account. The outcome arrives later through the RegisterState property, not from
        // this call.
        registerButton.Click += (_, _) =>
        {
            var b = chosenBroker();
            if (b is null) { registerResult.Severity = InfoBarSeverity.Error; registerResult.Message = "Pick a broker first (or retry the registry fetch)."; registerResult.IsOpen = true; return; }
            if (emailBox.Text.Trim().Length == 0 || registerPassword.Password.Length == 0) { registerResult.Severity = InfoBarSeverity.Error; registerResult.Message = "Email and password are required."; registerResult.IsOpen = true; return; }
            state.RegisterAccount(b, emailBox.Text, registerPassword.Password, firstBox.Text, lastBox.Text,
                mobileBox.Text, countryBox.Text, isDemo: demoToggle.IsOn);
        };

        // Validation failures also cancel the close and show the reason in the shared error bar.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var broker = chosenBroker();
            var account = accountBox.Text.Trim();
            var password = passwordBox.Password;
            if (broker is null || account.Length == 0 || password.Length == 0)
            {
                errorBar.Message = broker is null ? "Pick a broker (or retry the registry fetch)." : "Account number and password are required.";
                errorBar.IsOpen = true;
                args.Cancel = true;
                return;
            }
            // Every click cancels the close. The dialog only closes through Hide once the session
            // reports Connected.
            args.Cancel = true; // stay open until the session settles
            // The spinner and the disabled button are set before `Login`, so a second click cannot
            // send again while the first is pending.
            errorBar.IsOpen = false;
            progress.IsActive = true;
            dialog.IsPrimaryButtonEnabled = false;
            state.Login(broker, account, password);
            // Cleared after `Login` has been given the password value.
            passwordBox.Password = ""; // nothing holds the secret beyond the login send
        };

        return dialog;
    }

    /// <summary>
    /// Builds a small bordered label whose border and text share one brush key, with an optional
    /// leading glyph. It is used for the "Featured" and "Demo" tags.
    /// </summary>
    private static Border Tag(string label, string brush, string? glyph = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        if (glyph is not null)
            content.Children.Add(new Ico { Kind = glyph, FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(ClassicUi.Text(label, 10, primary: true, tone: brush));
        return new Border
        {
            BorderBrush = ClassicUi.Brush(brush),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 0, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
    }

    /// <summary>
    /// Four columns: the logo, the name filling the rest, an optional Demo tag and an optional
    /// check. The logo is returned too, so the caller can add it to `logos`.
    /// </summary>
    private static (Button Row, BrokerLogo Logo) ResultRow(BrokerDisplay broker, bool chosen, Action choose)
    {
        var logo = new BrokerLogo(broker, 20);
        var name = ClassicUi.Text(broker.BrokerName, 12, primary: chosen, tone: "MxPrimaryText");
        var content = new Grid { ColumnSpacing = 8 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(name, 1);
        content.Children.Add(logo);
        content.Children.Add(name);
        if (broker.IsDemoOnly)
        {
            var demo = Tag("Demo", "MxSuccessText");
            Grid.SetColumn(demo, 2);
            content.Children.Add(demo);
        }
        if (chosen)
        {
            var check = new Ico { Kind = "circle-check", Tone = "blue", FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(check, 3);
            content.Children.Add(check);
        }
        var row = new Button
        {
            Style = (Style)Application.Current.Resources["MxToolButton"],
            Content = content,
            Height = ResultRowHeight,
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(8, 0, 18, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            FocusVisualMargin = new Thickness(2),
        };
        // The button returned by `Flat` is the one configured and returned from here on.
        row = ClassicUi.Flat(row);
        AutomationProperties.SetAutomationId(row, "signin.broker.result." + broker.BrokerKey);
        // Example: a demo-only broker that is chosen gets the name "<name>, demo server,
        // selected".
        AutomationProperties.SetName(row, broker.BrokerName + (broker.IsDemoOnly ? ", demo server" : "") + (chosen ? ", selected" : ""));
        // The probe's `ResultKeys` and `PickResult` read the broker key back from this `Tag`.
        row.Tag = broker.BrokerKey;
        row.Click += (_, _) => choose();
        return (row, logo);
    }

    /// <summary>
    /// The automation probe's handle on the dialog's broker picker, kept in the
    /// dialog's Tag.
    /// </summary>
    internal sealed record Probe(
        Func<IReadOnlyList<string>> TileKeys,
        Func<string?> ChosenKey,
        Func<string, string> TileCaption,
        Func<string, bool> TileIsStarred,
        Func<string, bool> PickTile,
        Action<string> Search,
        Func<IReadOnlyList<string>> ResultKeys,
        Func<string, bool> PickResult,
        Func<(int Total, int AddressBacked, int Loaded)> Logos);
}
