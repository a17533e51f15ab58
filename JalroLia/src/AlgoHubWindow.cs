/*
 * Runs a trading-bot hub window over a shared TerminalState. It reads the state's bot catalog, bot
 * detail, deployments, API keys and TradingView status, and passes each user action back to the
 * state as a request. The My Bots, Build and Connections pages are rebuilt from scratch by Render,
 * which runs on a tab change, on the state's AlgoChanged event and after local selection changes.
 * Explore's outer grid is built once, and only its catalog list and detail pane are refilled. A
 * ten-second dispatcher timer asks the state for deployments, and closing the window stops the
 * timer and unsubscribes Render. Before a page is replaced, the vertical offsets of its nested
 * ScrollViewers are collected in tree order and reapplied to the new page's viewers when they
 * load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalroLia.State;
using Sylerex.Desktop.V1;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;

namespace JalroLia;

/// <summary>
/// The Algo Hub. Explore carries the catalog and the bot's detail, from which a bot is set up; My Bots lists
/// the account's deployments and, for a TradingView deployment, the connector and the received-signal log.
/// A bot card can be dragged on to a chart.
/// </summary>
sealed class AlgoHubWindow : Window
{
    /// <summary>
    /// A drop target must ask the DataPackage for this same format string to read the bot ID that
    /// CatalogRow stores when a drag starts.
    /// </summary>
    internal const string DragFormat = "Sylerex.AlgoBot";
    const string Glyph = "robot";

    readonly TerminalState _state;
    readonly ClassicWindowChrome _chrome;
    readonly Grid _root;
    readonly SelectorBar _navigation;
    readonly ContentControl _page;
    readonly TextBox _filter;
    readonly TextBlock _catalogCount;
    readonly StackPanel _catalogList;
    readonly ContentControl _details;
    readonly Grid _explore;
    readonly DispatcherQueueTimer _poll;
    /// <summary>
    /// ID of the bot chosen in Explore. It stays null until OpenBot runs, and while it is null
    /// Details shows the "Select a bot" empty state.
    /// </summary>
    string/*?*/ _botId;
    /// <summary>
    /// Chart symbol handed on to the activation dialog. A click on a catalog row calls OpenBot
    /// without one, which resets this to null.
    /// </summary>
    string/*?*/ _chartSymbol;
    /// <summary>
    /// Deployment whose TradingView connector is expanded in My Bots. Because there is one field,
    /// at most one row is expanded; null collapses them all.
    /// </summary>
    string/*?*/ _deploymentId;

    /// <summary>
    /// Shared body text for both the per-deployment stop confirmation and the stop-all
    /// confirmation.
    /// </summary>
    const string StopCopy = "This stops future bot activity. Existing positions will stay open and pending orders will remain on the account.";

    /// <summary>
    /// Builds the chrome and the Explore grid once and wires the events. It then asks the state for
    /// a full refresh and renders at once, so the window shows the current state before any reply
    /// arrives.
    /// </summary>
    internal AlgoHubWindow(TerminalState state)
    {
        _state = state;
        _chrome = new ClassicWindowChrome(this, "Algo Hub", Glyph);
        _root = _chrome.Root;
        AppWindow.Resize(new SizeInt32(1000, 660));

        // Tab order matters. OpenBot, OpenDeployment, the My Bots empty-state button and Open
        // Connections select tabs by index 0, 1 and 3, while Render and SelectTab select by label
        // text.
        _navigation = ClassicWindowChrome.TabStrip("Explore", "My Bots", "Build", "Connections");
        _chrome.Tabs.Content = _navigation;
        _chrome.Actions.Children.Add(
            ClassicUi.ToolButton("refresh", "Refresh", state.RefreshAlgoHub));
        _page = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        _chrome.Body.Child = _page;
        _chrome.StatusRight.Children.Add(ClassicUi.Caption("Deployments refresh every 10 s"));

        _filter = ClassicUi.Input("", "Filter bots");
        _catalogCount = ClassicUi.Caption("");
        _catalogList = new StackPanel();
        _details = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        // The filter box, count caption, catalog list and detail host must already exist here,
        // because BuildExplore places these same instances into its grid.
        _explore = BuildExplore();

        _navigation.SelectionChanged += (_, _) =>
        {
            Render();
        };
        // Typing only refilters the Explore catalog and refreshes its detail pane. The rebuilt
        // pages are not touched.
        _filter.TextChanged += (_, _) => RenderExplore();
        // This handler is removed again on Closed, so the state stops calling Render once the
        // window has gone.
        state.AlgoChanged += Render;

        // The timer runs on the root's dispatcher queue, so Tick fires on the UI thread. The tick
        // only asks the state for deployments and draws nothing itself.
        _poll = _root.DispatcherQueue.CreateTimer();
        _poll.Interval = TimeSpan.FromSeconds(10);
        _poll.Tick += (_, _) => state.RequestAlgoDeployments();
        _poll.Start();
        Closed += (_, _) =>
        {
            _poll.Stop();
            _state.AlgoChanged -= Render;
        };

        state.RefreshAlgoHub();
        Render();
    }

    internal void OpenBot(string id, string/*?*/ chartSymbol = null)
    {
        // Explore always opens the bot's own detail screen. Set up bot activates it from there, with the
        // symbol of the chart the user came from, if any.
        _chartSymbol = chartSymbol;
        // Calls Render at the end so the new selection is drawn even when Explore was already the
        // selected tab. Until AlgoBotDetail for this ID arrives, Details shows the bot's card with
        // a Load details button.
        _botId = id;
        _navigation.SelectedItem = _navigation.Items[0];
        _state.RequestAlgoBot(id);
        Render();
    }

    internal void SelectTab(string name)
    {
        // Matches the visible label exactly. An unknown name leaves the current tab as it is.
        if (_navigation.Items.FirstOrDefault(item => item.Text == name) is { } item) _navigation.SelectedItem = item;
    }

    /// <summary>
    /// Expands a deployment's connector and switches to My Bots. TradingView status is refreshed
    /// only when the deployment is known and is a TradingView one; otherwise DeploymentRow's own
    /// check keeps the row unexpanded.
    /// </summary>
    internal void OpenDeployment(string id)
    {
        _deploymentId = id;
        _navigation.SelectedItem = _navigation.Items[1];
        if (_state.AlgoDeployments.FirstOrDefault(item => item.Id == id) is { } deployment && _state.IsTradingViewDeployment(deployment))
            _state.RefreshTradingView(id);
        Render();
    }

    // Rendering. Pages are rebuilt on a poll or after an action, so each keeps the scroll position of
    // every nested list when it replaces itself.

    void Render()
    {
        RenderStatus();
        // Only these three pages are rebuilt and have their scroll positions carried over. Any
        // other selection, including none, falls through to Explore.
        if (_navigation.SelectedItem?.Text is "My Bots" or "Build" or "Connections")
        {
            var scroll = Offsets(_page.Content as FrameworkElement);
            // The default arm is reached only for "Connections", because the enclosing check
            // admits just these three labels.
            _page.Content = _navigation.SelectedItem?.Text switch
            {
                "My Bots" => MyBots(),
                "Build" => BuildPage(),
                _ => Connections()
            };
            Restore(_page.Content as FrameworkElement, scroll);
            return;
        }
        RenderExplore();
        // The Explore grid is one long-lived instance. It is reassigned only when another page is
        // showing, so an unchanged page is not re-parented.
        if (!ReferenceEquals(_page.Content, _explore)) _page.Content = _explore;
    }

    void RenderStatus()
    {
        // Checks run in priority order: preview, then failure text, then busy, then no broker, and
        // only then the summary. For example, with deployments ACTIVE, ACTIVE and PAUSED the
        // summary reads "2 bots running", because only ACTIVE counts here.
        if (_state.IsPreview) _chrome.SetStatus("PREVIEW — SAMPLE DATA", "MxPendingAmber");
        else if (_state.AlgoFailure.Length > 0) _chrome.SetStatus(_state.AlgoFailure, "MxLoss");
        else if (_state.AlgoBusy) _chrome.SetStatus("Loading…", "MxPendingAmber");
        else if (!_state.CanLoadContent) _chrome.SetStatus("Connect to a broker to use Algo Hub.", null);
        else
        {
            var running = _state.AlgoDeployments.Count(item => item.Status == "ACTIVE");
            _chrome.SetStatus($"{_state.DisplayBrokerName} · {_state.DisplayAccountNumber} · {Count(running, "bot")} running", "MxDemoGreen");
        }
    }

    // Explore: catalog on the left, detail on the right.

    Grid BuildExplore()
    {
        // The catalog gets a fixed 300-pixel column, and the detail pane takes the rest of the
        // width.
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(300) }, new ColumnDefinition() } };

        var catalog = new Grid
        {
            Background = ClassicUi.Brush("MxPanel"),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition() }
        };
        var header = ClassicUi.PaneHeader("Catalog");
        ((StackPanel)header.Children[0]).Children.Add(_catalogCount);
        catalog.Children.Add(header);

        var filterHost = new Border { Child = _filter, Padding = new Thickness(8, 6, 8, 6), BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(filterHost, 1);
        catalog.Children.Add(filterHost);

        var scroll = ClassicUi.Scroll(_catalogList);
        Grid.SetRow(scroll, 2);
        catalog.Children.Add(scroll);

        grid.Children.Add(catalog);
        Grid.SetColumn(_details, 1);
        grid.Children.Add(_details);
        return grid;
    }

    void RenderExplore()
    {
        // Shows an empty string rather than "0" when the catalog is empty.
        _catalogCount.Text = _state.AlgoBots.Count > 0 ? _state.AlgoBots.Count.ToString() : "";
        _catalogList.Children.Clear();
        // The trimmed query is matched case-insensitively as a substring of the name, tagline or
        // provider. An empty query keeps every bot; for example, "ema" matches a bot named "EMA
        // Cross".
        var query = _filter.Text.Trim();
        var matches = _state.AlgoBots
            .Where(bot => query.Length == 0
                       || bot.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                       || bot.Tagline.Contains(query, StringComparison.OrdinalIgnoreCase)
                       || bot.Provider.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        foreach (var bot in matches) _catalogList.Children.Add(CatalogRow(bot));
        // The empty state is suppressed while a load is busy, so "No bots yet" does not appear
        // before the first results.
        if (matches.Length == 0 && !_state.AlgoBusy)
            _catalogList.Children.Add(ClassicUi.EmptyState(
                query.Length > 0 ? "No matching bots" : "No bots yet",
                query.Length > 0 ? "Try a different name or provider." : "The catalog is empty for this account."));

        // Load more appears only while the state holds a catalog cursor and the filter is empty.
        // While filtering, the button is hidden.
        if (_state.AlgoCatalogCursor.Length > 0 && query.Length == 0)
        {
            var more = ClassicUi.ToolButton("chevron-down", "Load more", () => _state.RequestAlgoCatalog(true));
            more.Margin = new Thickness(6);
            _catalogList.Children.Add(more);
        }

        // Keep the detail screen's own scroll: Render also runs on every poll and every keystroke, and
        // replacing the detail element would send its description back to the top.
        var scroll = Offsets(_details.Content as FrameworkElement);
        _details.Content = Details();
        Restore(_details.Content as FrameworkElement, scroll);
    }

    /// <summary>
    /// Builds one catalog row as a flat button. The selected bot gets a raised background and a
    /// 2-pixel accent bar. A click opens the detail without a chart symbol, and a drag carries the
    /// bot ID under DragFormat as a Copy operation.
    /// </summary>
    Button CatalogRow(AlgoBotCard bot)
    {
        var selected = bot.Id == _botId;
        var content = new Grid { ColumnSpacing = 8 };
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(ClassicUi.Text(bot.Name, 12, true));
        if (bot.Tagline.Length > 0) text.Children.Add(ClassicUi.Text(bot.Tagline, 11, false, "MxSecondaryText"));
        // The caption skips empty parts. Provider "X" with kind "HOSTED" gives "X · Hosted", and
        // an empty provider gives just "Hosted".
        text.Children.Add(ClassicUi.Caption(Details(bot.Provider, ExecutionLabel(bot.ExecutionKind))));
        content.Children.Add(text);

        if (bot.RiskLevel.Length > 0)
        {
            var risk = ClassicUi.Badge(RiskLabel(bot.RiskLevel), RiskTone(bot.RiskLevel));
            risk.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(risk, 1);
            content.Children.Add(risk);
        }

        var accent = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = 2,
            Fill = ClassicUi.Brush("MxAccent"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = selected ? Visibility.Visible : Visibility.Collapsed
        };

        var row = new Grid();
        row.Children.Add(new Border { Child = content, Padding = new Thickness(12, 7, 10, 7) });
        row.Children.Add(accent);

        var button = new Button
        {
            Style = (Style)Application.Current.Resources["MxToolButton"],
            Content = row,
            Height = double.NaN,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = selected ? ClassicUi.Brush("MxSurfaceRaised") : new SolidColorBrush(Colors.Transparent),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            CanDrag = true
        };
        ClassicUi.Flat(button);
        ToolTipService.SetToolTip(button, "Drag onto a chart to set it up for that symbol");
        button.Click += (_, _) => OpenBot(bot.Id);
        button.DragStarting += (_, args) =>
        {
            args.Data.SetData(DragFormat, bot.Id);
            args.Data.RequestedOperation = DataPackageOperation.Copy;
        };
        return button;
    }

    FrameworkElement Details()
    {
        // The bot is looked up in the loaded catalog. If the selected ID is not in AlgoBots, the
        // empty state is shown even though _botId is set.
        var bot = _botId is { } id ? _state.AlgoBots.FirstOrDefault(item => item.Id == id) : null;
        if (bot is null) return ClassicUi.EmptyState("Select a bot", "Pick a bot from the catalog to see what it trades, its risk and its record. Drag a bot onto a chart to set it up for that symbol.", null, Glyph);

        var panel = new StackPanel { Spacing = 10, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(ClassicUi.Text(bot.Name, 18, true));
        if (bot.Tagline.Length > 0) panel.Children.Add(ClassicUi.Body(bot.Tagline));

        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (bot.RiskLevel.Length > 0) badges.Children.Add(ClassicUi.Badge(RiskLabel(bot.RiskLevel) + " risk", RiskTone(bot.RiskLevel)));
        if (bot.ExecutionKind.Length > 0) badges.Children.Add(ClassicUi.Badge(ExecutionLabel(bot.ExecutionKind), null));
        if (TerminalState.IsTradingViewProduct(bot)) badges.Children.Add(ClassicUi.Badge("TradingView alerts", "MxProfit"));
        if (badges.Children.Count > 0) panel.Children.Add(badges);

        var facts = new Grid { ColumnSpacing = 24, RowSpacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        facts.ColumnDefinitions.Add(new ColumnDefinition());
        // Rows with empty values are dropped before layout. An empty Markets list joins to "", so
        // it disappears as well; row indices then stay contiguous with the row definitions added
        // in the loop.
        var rows = new[]
        {
            (Label: "Provider", Value: bot.Provider),
            (Label: "Markets", Value: string.Join(", ", bot.Markets)),
            (Label: "Minimum capital", Value: bot.MinCapital),
            (Label: "Execution", Value: ExecutionLabel(bot.ExecutionKind))
        }.Where(item => item.Value.Length > 0).ToArray();
        for (var row = 0; row < rows.Length; row++)
        {
            facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = ClassicUi.Text(rows[row].Label, 12, false, "MxSecondaryText");
            var value = ClassicUi.Text(rows[row].Value, 12, true);
            value.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(label, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            facts.Children.Add(label);
            facts.Children.Add(value);
        }
        if (rows.Length > 0) panel.Children.Add(facts);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };

        // About and performance show only for the bot whose detail is loaded; another selection still
        // shows its own card above until its detail arrives.
        if (_state.AlgoBotDetail is { } detail && detail.Card?.Id == _botId)
        {
            if (detail.Description.Length > 0)
            {
                panel.Children.Add(ClassicUi.SectionTitle("About"));
                panel.Children.Add(ClassicUi.Body(detail.Description));
            }
            // The Performance section appears only when the text derived from PerfStatsJson is
            // non-empty.
            var performance = AlgoConfiguration.DisclosureText(detail.PerfStatsJson);
            if (performance.Length > 0)
            {
                panel.Children.Add(ClassicUi.SectionTitle("Performance"));
                panel.Children.Add(ClassicUi.Box(ClassicUi.Body(performance)));
            }

            // _botId is non-null here because the detail's card ID matched it. The label and the
            // enabled state both read AlgoDeploymentWorking, so while a setup for this bot is in
            // flight the button shows "Setting up…" and cannot be pressed again.
            var activate = ClassicUi.AccentButton(_state.AlgoDeploymentWorking(_botId!) ? "Setting up…" : "Set up bot", null, "player-play");
            activate.IsEnabled = _state.CanLoadContent && !_state.AlgoDeploymentWorking(_botId!);
            // The dialog receives the detail captured when this pane was rendered, together with
            // the chart symbol from OpenBot.
            activate.Click += async (_, _) => await AlgoActivationDialog.Build(_root, _state, detail, _chartSymbol).ShowAsync();
            actions.Children.Add(activate);
            if (_chartSymbol is { Length: > 0 } symbol) actions.Children.Add(ClassicUi.Caption($"Opened from the {symbol} chart"));
        }
        else
        {
            // Shown while this bot's detail is not loaded. It asks the state for the detail again,
            // and while the state is busy the label changes to "Loading details…".
            var load = ClassicUi.PlainButton(_state.AlgoBusy ? "Loading details…" : "Load details", () => _state.RequestAlgoBot(_botId!));
            load.IsEnabled = _state.CanLoadContent;
            actions.Children.Add(load);
        }

        panel.Children.Add(actions);
        return ClassicUi.Scroll(ClassicUi.Column(panel, 720), new Thickness(24, 18, 24, 18));
    }

    // My Bots: every deployment on the account, grouped by whether it is stopped.

    FrameworkElement MyBots()
    {
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition()
            }
        };

        // Anything not STOPPED counts as running in this header, including PAUSED. For example,
        // ACTIVE, PAUSED and STOPPED give "2 running · 1 stopped".
        var live = _state.AlgoDeployments.Count(item => item.Status != "STOPPED");
        var stopped = _state.AlgoDeployments.Count - live;
        // The ToolButton's own action does nothing. The real handler is attached to Click below so
        // it can await the confirmation.
        var stopAll = ClassicUi.ToolButton("player-stop", "Stop all bots", () => { });
        stopAll.Foreground = ClassicUi.Brush("MxLoss");
        stopAll.IsEnabled = _state.CanLoadContent && live > 0;
        stopAll.Click += async (_, _) =>
        {
            // Stop-all reaches the state only when Confirm returns true, meaning the primary
            // button was chosen within the same chart session.
            if (await Confirm("Stop all bots", StopCopy, "Stop all")) _state.StopAllAlgoBots();
        };
        grid.Children.Add(ClassicUi.PaneHeader("Deployments", $"{live} running · {stopped} stopped", stopAll));

        var header = ClassicUi.ColumnHeader(DeploymentColumns, "Deployment", "Bot", "Execution", "Status", "");
        Grid.SetRow(header, 1);
        grid.Children.Add(header);

        var rows = new StackPanel();
        // The Explore bots button selects tab index 0 directly; the state's request flow is not
        // involved.
        if (_state.AlgoDeployments.Count == 0 && !_state.AlgoBusy)
            rows.Children.Add(ClassicUi.EmptyState("No bots on this account", "Set up a bot from Explore, or drag one from the catalog onto a chart.", ClassicUi.PlainButton("Explore bots", () => _navigation.SelectedItem = _navigation.Items[0]), Glyph));

        // The grouping key is "is stopped", and false sorts before true, so Running is listed
        // above Stopped. A group with no members gets no label, and within a group the state's
        // order is kept.
        foreach (var group in _state.AlgoDeployments.GroupBy(item => item.Status == "STOPPED").OrderBy(group => group.Key))
        {
            rows.Children.Add(GroupLabel(group.Key ? "Stopped" : "Running", group.Count()));
            foreach (var deployment in group) rows.Children.Add(DeploymentRow(deployment));
        }

        var scroll = ClassicUi.Scroll(rows);
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);
        return grid;
    }

    FrameworkElement DeploymentRow(AlgoDeploymentView deployment)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        // Only the verbs CanChangeAlgoDeployment allows for this deployment get a button. Every
        // button is disabled while a change for this deployment is still working.
        foreach (var (verb, label) in new[] { ("PAUSE", "Pause"), ("RESUME", "Resume"), ("STOP", "Stop") })
        {
            if (!TerminalState.CanChangeAlgoDeployment(deployment, verb)) continue;
            var button = ClassicUi.RowAction(label, null, verb == "STOP" ? "MxLoss" : null);
            button.IsEnabled = _state.CanLoadContent && !_state.AlgoDeploymentWorking(deployment.Id);
            button.Click += async (_, _) =>
            {
                // For PAUSE and RESUME the condition short-circuits, so they go straight to the
                // state. Only STOP asks for confirmation.
                if (verb != "STOP" || await Confirm("Stop " + TerminalState.DisplayAlgoDeployment(deployment), StopCopy, "Stop deployment"))
                    _state.ChangeAlgoDeployment(deployment.Id, verb);
            };
            actions.Children.Add(button);
        }
        // A toggle for TradingView deployments. On the expanded row it reads "Hide alerts" and
        // clears the selection. On any other row it calls OpenDeployment, which replaces
        // _deploymentId and so collapses the previously expanded row.
        if (_state.IsTradingViewDeployment(deployment))
            actions.Children.Add(ClassicUi.RowAction(_deploymentId == deployment.Id ? "Hide alerts" : "TradingView", () =>
            {
                if (_deploymentId == deployment.Id) { _deploymentId = null; Render(); }
                else OpenDeployment(deployment.Id);
            }));

        var row = ClassicUi.TableRow(DeploymentColumns,
            ClassicUi.Text(TerminalState.DisplayAlgoDeployment(deployment), 12, true),
            ClassicUi.Text(deployment.BotName, 12, false, "MxSecondaryText"),
            ClassicUi.Text(ExecutionLabel(deployment.ExecutionKind), 12, false, "MxSecondaryText"),
            ClassicUi.StatusPill(StatusLabel(deployment.Status), StatusTone(deployment.Status)),
            actions);
        // While the server has not answered a change for this deployment, the whole row carries a
        // waiting tooltip.
        if (_state.AlgoDeploymentWorking(deployment.Id)) ToolTipService.SetToolTip(row, "Waiting for the server…");
        // Only the expanded TradingView row is wrapped, with its connector panel placed directly
        // below it.
        if (_deploymentId != deployment.Id || !_state.IsTradingViewDeployment(deployment)) return row;

        var wrapper = new StackPanel();
        wrapper.Children.Add(row);
        wrapper.Children.Add(new Border
        {
            Child = Connector(deployment),
            Padding = new Thickness(24, 10, 16, 12),
            Background = ClassicUi.Brush("MxPanel"),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        });
        return wrapper;
    }

    FrameworkElement Connector(AlgoDeploymentView deployment)
    {
        // The status can be null before any TradingView load. Then no failure, connector or setup
        // button is shown, only the signal log with its empty caption.
        var status = _state.TradingViewFor(deployment.Id);
        var panel = new StackPanel { Spacing = 8 };

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(ClassicUi.Text("TradingView alerts", 12, true));
        var refresh = ClassicUi.ToolButton("refresh", "Refresh", () => _state.RefreshTradingView(deployment.Id));
        Grid.SetColumn(refresh, 1);
        top.Children.Add(refresh);
        panel.Children.Add(top);

        if (status?.Failure is { Length: > 0 } failure) panel.Children.Add(ClassicUi.Text(failure, 12, false, "MxLoss", true));

        // Three cases follow. An existing connector shows its details and Rotate. A connector that
        // is not provisioned or needs setup shows Enable. Any other status shows neither.
        if (status?.Connector is { } connector)
        {
            panel.Children.Add(ClassicUi.InfoStrip(
                ("Status", StatusLabel(connector.DeploymentStatus)),
                ("Token", $"{connector.TokenHint} · v{connector.TokenVersion}"),
                ("Last signal", LocalTime(connector.LastSignalAt))));
            panel.Children.Add(ClassicUi.Body("The URL was shown exactly once and cannot be recovered. If it is lost, rotate to get a new one."));
            var rotate = ClassicUi.PlainButton("Rotate URL…", null);
            // Rotate and Enable are both enabled only for ACTIVE deployments, so a PAUSED
            // deployment shows them disabled.
            rotate.IsEnabled = _state.CanLoadContent && deployment.Status == "ACTIVE";
            rotate.HorizontalAlignment = HorizontalAlignment.Left;
            rotate.Click += async (_, _) =>
            {
                if (await Confirm("Rotate TradingView URL", "The previous URL stops working immediately. Update every alert that uses it.", "Rotate URL"))
                    _state.ChangeTradingView(deployment.Id, true);
            };
            panel.Children.Add(rotate);
        }
        else if (status is not null && (status.NotProvisioned || status.NeedsSetup))
        {
            panel.Children.Add(ClassicUi.Body("Sylerex hosts this webhook. TradingView alerts submitted to it can place orders on this account."));
            var enable = ClassicUi.AccentButton(status.NeedsSetup ? "Finish TradingView setup" : "Enable TradingView", null);
            enable.IsEnabled = _state.CanLoadContent && deployment.Status == "ACTIVE";
            enable.HorizontalAlignment = HorizontalAlignment.Left;
            enable.Click += async (_, _) =>
            {
                if (await Confirm("Enable TradingView", "The webhook URL is displayed once. Have TradingView ready to paste it into.", "Enable"))
                    _state.ChangeTradingView(deployment.Id, false);
            };
            panel.Children.Add(enable);
        }

        // An empty state replaces only the log, never the connector actions above it.
        var signals = status?.Signals ?? Array.Empty<PineSignalView>();
        // The section count is shown only when there is at least one signal.
        panel.Children.Add(ClassicUi.SectionTitle("Recent signals", signals.Count > 0 ? signals.Count.ToString() : ""));
        // Four fixed widths with a star column, so Detail takes the remaining width. The same
        // array is used for the header and for every row, which keeps them aligned.
        var columns = new[] { new GridLength(80), new GridLength(110), new GridLength(140), new GridLength(70), new GridLength(1, GridUnitType.Star) };
        if (signals.Count == 0)
            panel.Children.Add(ClassicUi.Caption("No signals received."));
        else
            panel.Children.Add(ClassicUi.ColumnHeader(columns, "Action", "Status", "Received", "Attempts", "Detail"));

        foreach (var signal in signals)
        {
            // The status is matched case-insensitively. An unknown value is shown as received,
            // with the tertiary tone.
            var (label, tone) = signal.Status.ToUpperInvariant() switch
            {
                "RECEIVED" => ("Received", "MxTertiaryText"),
                "QUEUED" => ("Queued", "MxPendingAmber"),
                "PROCESSING" => ("Processing", "MxPendingAmber"),
                "SUCCEEDED" => ("Succeeded", "MxDemoGreen"),
                "REJECTED" => ("Rejected", "MxLoss"),
                "FAILED" => ("Failed", "MxLoss"),
                _ => (signal.Status, "MxTertiaryText")
            };
            var row = ClassicUi.TableRow(columns,
                ClassicUi.Text(signal.Action, 12, false, "MxPrimaryText"),
                ClassicUi.StatusPill(label, tone),
                ClassicUi.Text(LocalTime(signal.ReceivedAt), 12, false, "MxSecondaryText"),
                ClassicUi.Text(signal.Attempts.ToString(), 12, false, "MxSecondaryText"),
                ClassicUi.Text(Details(signal.ResourceId, signal.ErrorCode), 11, false, "MxTertiaryText"));
            ToolTipService.SetToolTip(row, TerminalState.TradingViewSignalCopy(signal.Status));
            panel.Children.Add(row);
        }
        panel.Children.Add(ClassicUi.Caption("Authoritative fills and P/L come from account events, executions and history."));
        return panel;
    }

    // Build: the page is teaching, not a configuration surface.

    FrameworkElement BuildPage()
    {
        var panel = new StackPanel { Spacing = 12, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(ClassicUi.Text("Connect your own bot", 18, true));
        panel.Children.Add(ClassicUi.Body("Run your bot on your infrastructure and sign requests to the Sylerex Client Trading API with an account-scoped key."));

        // Fixed teaching steps; nothing on this page reads the state.
        var steps = new (string Title, string Detail)[]
        {
            ("Create a key", "Open Connections and create an API key. Save the secret when it is shown; it is not shown again."),
            ("Sign each request", "HMAC-SHA256 over the timestamp, method, path and body hash."),
            ("Verify your client", "Make a read request first, and check the response."),
            ("Reconcile by order ID", "Trade acknowledgements are not fills. Match them to account events by order ID.")
        };
        var list = new StackPanel { Spacing = 0 };
        for (var index = 0; index < steps.Length; index++)
        {
            // Every row except the last gets a bottom divider. With four steps, index 3 gets a
            // zero-height border.
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 10, 0, 10), BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new Thickness(0, 0, 0, index == steps.Length - 1 ? 0 : 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var number = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = ClassicUi.Tint("MxProfit", 36),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = (index + 1).ToString(), FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = ClassicUi.Brush("MxProfit"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            row.Children.Add(number);
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(ClassicUi.Text(steps[index].Title, 12, true));
            text.Children.Add(ClassicUi.Body(steps[index].Detail));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            list.Children.Add(row);
        }
        panel.Children.Add(ClassicUi.Card(list, new Thickness(14, 2, 14, 2)));
        // Items[3] is the Connections tab, as set up in the constructor's tab strip.
        var open = ClassicUi.AccentButton("Open Connections", () => _navigation.SelectedItem = _navigation.Items[3]);
        open.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(open);
        return ClassicUi.Scroll(ClassicUi.Column(panel, 640), new Thickness(24, 18, 24, 18));
    }

    // Connections

    FrameworkElement Connections()
    {
        var grid = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition() } };
        var create = ClassicUi.AccentButton("Create key", null, "plus");
        create.Height = 22;
        // Create is disabled when no access information has loaded, because the pattern then
        // fails.
        create.IsEnabled = _state.CanLoadContent && _state.AlgoAccess is { CanCreateKey: true };
        create.Click += async (_, _) =>
        {
            var label = ClassicUi.Input("", "For example, VPS bot");
            var dialog = Dialog("Create API key", ClassicUi.FieldRow("Key name", label, 80), "Create key");
            // Limits the name to 80 characters. The primary button stays disabled until the text
            // has a non-whitespace character, and the text is passed to CreateAlgoKey as typed,
            // without trimming.
            label.MaxLength = 80;
            dialog.IsPrimaryButtonEnabled = false;
            label.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(label.Text);
            if (await dialog.ShowAsync() is ContentDialogResult.Primary) _state.CreateAlgoKey(label.Text);
        };
        var access = _state.AlgoAccess;
        // The subtitle reads, for example, "2 of 5 active", and is blank until access information
        // has loaded.
        grid.Children.Add(ClassicUi.PaneHeader("API keys", access is null ? "" : $"{access.ActiveKeyCount} of {access.MaxKeys} active", create));

        // The notice shows in two cases. When algo trading is blocked it uses a red tint and fixed
        // text. When creation is refused with a reason it uses amber and the reason text. Blocked
        // takes precedence over the reason.
        if (access is { } available && (available.EaBlocked || (!available.CanCreateKey && available.Reason.Length > 0)))
        {
            var notice = new Border
            {
                Padding = new Thickness(12, 7, 12, 7),
                Background = ClassicUi.Tint(available.EaBlocked ? "MxLoss" : "MxPendingAmber", 24),
                BorderBrush = ClassicUi.Brush("MxDivider"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = ClassicUi.Text(available.EaBlocked ? "Algo trading is blocked on this account." : available.Reason, 12, false, "MxPrimaryText", true)
            };
            Grid.SetRow(notice, 1);
            grid.Children.Add(notice);
        }

        var header = ClassicUi.ColumnHeader(KeyColumns, "Name", "Key ID", "Status", "Last used", "");
        Grid.SetRow(header, 2);
        grid.Children.Add(header);

        var rows = new StackPanel();
        if (_state.AlgoKeys.Count == 0 && !_state.AlgoBusy)
            rows.Children.Add(ClassicUi.EmptyState("No API keys", "Create a key to connect a bot you run yourself. Each key is scoped to this account.", null, "key"));
        foreach (var key in _state.AlgoKeys)
        {
            // An empty Border fills the action column for keys that are not ACTIVE, so every
            // TableRow still gets five cells.
            FrameworkElement actions = new Border();
            if (key.Status == "ACTIVE")
            {
                var revoke = ClassicUi.RowAction("Revoke…", null, "MxLoss");
                revoke.IsEnabled = _state.CanLoadContent;
                revoke.HorizontalAlignment = HorizontalAlignment.Right;
                revoke.Click += async (_, _) =>
                {
                    if (await Confirm("Revoke API key", "Requests signed with this key will stop working.", "Revoke key"))
                        _state.RevokeAlgoKey(key.KeyId);
                };
                actions = revoke;
            }
            rows.Children.Add(ClassicUi.TableRow(KeyColumns,
                ClassicUi.Text(key.Label.Length > 0 ? key.Label : key.KeyId, 12, true),
                ClassicUi.Text(key.KeyId, 12, false, "MxSecondaryText"),
                ClassicUi.StatusPill(key.Status == "ACTIVE" ? "Active" : StatusLabel(key.Status), StatusTone(key.Status)),
                ClassicUi.Text(LocalTime(key.LastUsedAt), 12, false, "MxSecondaryText"),
                actions));
        }

        var scroll = ClassicUi.Scroll(rows);
        Grid.SetRow(scroll, 3);
        grid.Children.Add(scroll);
        return grid;
    }

    // Shared pieces

    static Border GroupLabel(string title, int count)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(ClassicUi.Text(title, 11, true, "MxSecondaryText"));
        content.Children.Add(ClassicUi.Caption(count.ToString()));
        return new Border { Child = content, Padding = new Thickness(12, 8, 12, 4), BorderBrush = ClassicUi.Brush("MxDivider"), BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    /// <summary>
    /// Shows a confirmation dialog and returns true only when the primary button is chosen and the
    /// session generation is unchanged. For example, if the generation is 7 when the dialog opens
    /// and an account switch raises it to 8, choosing the primary button returns false.
    /// </summary>
    async Task<bool> Confirm(string title, string message, string button)
    {
        // A modal dialog can outlive the session it was about: the user may choose a different broker
        // or account while it is open, so the answer is dropped when the session has moved on.
        var started = _state.ChartSessionGeneration;
        var choice = await Dialog(title, ClassicUi.Body(message), button).ShowAsync();
        return choice == ContentDialogResult.Primary && _state.ChartSessionGeneration == started;
    }

    /// <summary>
    /// ContentDialog needs the window's XamlRoot to show in a desktop window. The theme is copied
    /// from the root so the dialog matches the window.
    /// </summary>
    ContentDialog Dialog(string title, object content, string button) => new()
    {
        Title = title,
        Content = content,
        PrimaryButtonText = button,
        CloseButtonText = "Cancel",
        DefaultButton = ContentDialogButton.Primary,
        XamlRoot = _root.XamlRoot,
        RequestedTheme = _root.ActualTheme
    };

    // A page is rebuilt after an action or a poll, and each rebuild must keep the user's
    // place while they read or scroll back. Pages are small, so their nested scroll regions are
    // walked directly rather than keeping a reference to every one they are built from.

    static List<double> Offsets(FrameworkElement/*?*/ root)
    {
        // Offsets are listed in Walk's depth-first order, which is the key Restore uses to pair
        // them with the new viewers.
        var offsets = new List<double>();
        if (root is not null) Walk(root, scroll => offsets.Add(scroll.VerticalOffset));
        return offsets;
    }

    static void Restore(FrameworkElement/*?*/ root, List<double> offsets)
    {
        // Pairs offsets with the new viewers by position. Extra viewers stay at the top, surplus
        // offsets are ignored, and zero offsets are skipped because a new viewer already starts at
        // the top.
        if (root is null || offsets.Count == 0) return;
        var index = 0;
        Walk(root, scroll =>
        {
            if (index < offsets.Count && offsets[index] > 0)
            {
                var offset = offsets[index];
                // A freshly built viewer cannot scroll before it is loaded, so ChangeView is
                // deferred to Loaded. It changes only the vertical offset, keeps zoom, and
                // disables animation so the page does not visibly slide.
                scroll.Loaded += (_, _) => scroll.ChangeView(null, offset, null, true);
            }
            index++;
        });
    }

    /// <summary>
    /// Visits a ScrollViewer before descending into it, and descends only through Panel children,
    /// Border children and ScrollViewer content. Viewers inside other containers, such as a
    /// ContentControl or a Button, are neither saved nor restored.
    /// </summary>
    static void Walk(DependencyObject node, Action<ScrollViewer> visit)
    {
        if (node is ScrollViewer scroll) visit(scroll);
        switch (node)
        {
            case Panel panel:
                foreach (UIElement child in panel.Children) Walk(child, visit);
                break;
            case Border border when border.Child is not null:
                Walk(border.Child, visit);
                break;
            case ScrollViewer { Content: DependencyObject content }:
                Walk(content, visit);
                break;
        }
    }

    /// <summary>
    /// Adds an "s" for any count other than one, so 1 gives "1 bot" and 0 gives "0 bots".
    /// </summary>
    static string Count(int n, string noun) => $"{n} {noun}" + (n == 1 ? "" : "s");

    /// <summary>
    /// Matches case-insensitively and treats MODERATE as MEDIUM. An unknown level is returned
    /// unchanged.
    /// </summary>
    static string RiskLabel(string level) => level.ToUpperInvariant() switch
    {
        "LOW" => "Low",
        "MEDIUM" or "MODERATE" => "Medium",
        "HIGH" => "High",
        "VERY_HIGH" => "Very high",
        _ => level
    };

    static string RiskTone(string level) => level.ToUpperInvariant() switch
    {
        "LOW" => "MxDemoGreen",
        "MEDIUM" or "MODERATE" => "MxPendingAmber",
        "HIGH" or "VERY_HIGH" => "MxLoss",
        _ => "MxSecondaryText"
    };

    /// <summary>
    /// The fallback turns underscores into spaces, lowercases the text and capitalises only the
    /// first word. "COPY_TRADING" becomes "Copy trading". RemoveEmptyEntries guarantees that
    /// word[0] exists, and a whitespace-only kind yields "".
    /// </summary>
    static string ExecutionLabel(string kind) => kind.ToUpperInvariant() switch
    {
        "" => "",
        "HOSTED" or "MANAGED" => "Hosted",
        "SELF_HOSTED" or "EXTERNAL" or "API" => "Self-hosted",
        "SIGNAL" or "SIGNALS" or "WEBHOOK" => "Signals",
        _ => string.Join(' ', kind.Replace('_', ' ').ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select((word, i) => i == 0 ? char.ToUpperInvariant(word[0]) + word[1..] : word))
    };

    // One agreed vocabulary across Explore, My Bots, Connections and TradingView.
    static string StatusLabel(string status) => status.ToUpperInvariant() switch
    {
        "ACTIVE" => "Running",
        "PAUSED" => "Paused",
        "STOPPED" => "Stopped",
        "FAILED" or "ERROR" => "Needs attention",
        "REVOKED" => "Revoked",
        "PENDING" or "PROVISIONING" => "Starting",
        "" => "—",
        _ => status.Substring(0, 1).ToUpperInvariant() + status.Substring(1).ToLowerInvariant()
    };

    /// <summary>
    /// STOPPED, REVOKED and any unknown status fall through to the tertiary tone.
    /// </summary>
    static string StatusTone(string status) => status.ToUpperInvariant() switch
    {
        "ACTIVE" => "MxDemoGreen",
        "PAUSED" or "PENDING" or "PROVISIONING" => "MxPendingAmber",
        "ERROR" or "FAILED" => "MxLoss",
        _ => "MxTertiaryText"
    };

    /// <summary>
    /// Joins the non-empty parts with a middle dot. All empty parts give "".
    /// </summary>
    static string Details(params string[] parts) => string.Join(" · ", parts.Where(part => part.Length > 0));

    /// <summary>
    /// Uses the short date and time pattern of the current culture. When ContentDate yields null, a
    /// dash is shown instead.
    /// </summary>
    static string LocalTime(string time) => TerminalState.ContentDate(time)?.LocalDateTime.ToString("g") ?? "—";

    /// <summary>
    /// A wrapping text block, semibold when bold is requested.
    /// </summary>
    internal static TextBlock Text(string value, double fontSize = 12, bool bold = false) => new()
    {
        Text = value,
        FontSize = fontSize,
        TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal
    };

    /// <summary>
    /// A plain button that runs the given action on every click.
    /// </summary>
    internal static Button ButtonFor(string label, Action action)
    {
        var button = new Button { Content = label };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Five deployment columns, in the order of the My Bots header labels. The two star columns
    /// share the leftover width in a 1.3 to 1 ratio.
    /// </summary>
    static readonly GridLength[] DeploymentColumns = { new GridLength(1.3, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(110), new GridLength(110), new GridLength(240) };
    /// <summary>
    /// Five key columns, in the order of the Connections header labels, with the name column taking
    /// a 1.2 share of the leftover width.
    /// </summary>
    static readonly GridLength[] KeyColumns = { new GridLength(1.2, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(100), new GridLength(150), new GridLength(90) };
}
