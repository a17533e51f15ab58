/*
 * Builds the Navigator side pane as a scrolling stack of tree rows for accounts, indicators, Algo
 * Hub deployments, MScript scripts, baskets and templates, read from a TerminalState. Attach
 * supplies the state and callbacks. Until it is called, Refresh returns without adding rows.
 * Refresh clears the stack and rebuilds every row whenever a structural signature or the broker
 * registry instance changes, or when it is forced. Expand and collapse state lives in two key sets
 * that outlast each rebuild. While a script row holds a captured pointer for a tap or drag,
 * rebuilds wait until capture is lost.
 */
using System.Collections.Generic;
using System.Linq;
using JalroLia.State;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace JalroLia;

public sealed class NavigatorPane : UserControl
{
    /// <summary>
    /// The only container Refresh touches: it is cleared and fully repopulated on each rebuild, so
    /// row controls never outlive one refresh.
    /// </summary>
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Membership means collapsed, so groups and brokers start expanded unless listed here. Broker
    /// entries use "broker:" plus the key. The MScript library starts collapsed.
    /// </summary>
    private readonly HashSet<string> _collapsed = ["indicators", "script-library"];
    /// <summary>
    /// Opposite sense to _collapsed: a category listed here is open, so categories start closed. It
    /// is not part of the signature, so toggling forces the refresh.
    /// </summary>
    private readonly HashSet<string> _expandedStudyCategories = [];
    private TerminalState? _state;
    private Actions? _actions;
    private IReadOnlyDictionary<string, MScriptWindow.SavedScript> _scripts = new Dictionary<string, MScriptWindow.SavedScript>();
    /// <summary>
    /// Structure string of the last rendered tree. Clearing it to "" guarantees the next non-forced
    /// Refresh sees a mismatch and rebuilds.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Compared by reference, so a new broker list from the state triggers a rebuild even when its
    /// contents are equal.
    /// </summary>
    private IReadOnlyList<Sylerex.Desktop.V1.BrokerDisplay>? _displayedRegistry;
    /// <summary>
    /// Id of the pointer captured by a script row, or null. While it is set, Refresh leaves the
    /// rows in place.
    /// </summary>
    private uint? _scriptPointer;
    internal const string AddAccountId = "navigator.accounts.add";

    /// <summary>
    /// Reads only Buttons that are direct children of _rows. Account rows have no trailing button,
    /// so AddRow adds them directly.
    /// </summary>
    internal IReadOnlyList<string> AccountRowsForTests => _rows.Children
        .OfType<Button>()
        .Select(AutomationProperties.GetAutomationId)
        .Where(id => id.StartsWith("navigator.account.", System.StringComparison.Ordinal))
        .ToList();

    /// <summary>
    /// The add button is the trailing control of the Accounts group, so it sits inside a host Grid
    /// rather than directly in _rows.
    /// </summary>
    internal Button? AddAccountButtonForTests => _rows.Children
        .OfType<Grid>()
        .SelectMany(host => host.Children.OfType<Button>())
        .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == AddAccountId);

    /// <summary>
    /// Lays out a header row with the title and close button above a star-sized scroll area holding
    /// _rows. No tree rows exist until Attach runs Refresh.
    /// </summary>
    public NavigatorPane()
    {
        var header = new Grid
        {
            Height = 29.0,
            Padding = new Thickness(10, 0, 4, 0),
            BorderBrush = Res("MxDivider"),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = "Navigator", FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res("MxPrimaryText"),
        });
        var close = new Button
        {
            Content = new Ico { Kind = "x", FontSize = 13 },
            Style = (Style)Application.Current.Resources["MxToolButton"], Height = 22, MinWidth = 24
        };
        ToolTipService.SetToolTip(close, "Close Navigator");
        AutomationProperties.SetName(close, "Close Navigator");
        // Null-conditional, so a click before Attach does nothing.
        close.Click += (_, _) => _actions?.Close();
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        var frame = new Grid { Background = Res("MxPanel") };
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        frame.Children.Add(header);
        var scroll = new ScrollViewer { Content = _rows, Padding = new Thickness(0, 0, 0, 6) };
        Grid.SetRow(scroll, 1);
        frame.Children.Add(scroll);
        Content = frame;
    }

    /// <summary>
    /// Callbacks the rows invoke. Account switching, disconnecting and forgetting go to
    /// TerminalState directly instead.
    /// </summary>
    internal sealed record Actions(
        System.Action OpenIndicatorLibrary,
        System.Action OpenAlgoHub,
        System.Action OpenMScript,
        System.Action<string> AttachScript,
        System.Action<string, Windows.Graphics.PointInt32> DropScript,
        System.Action OpenBaskets,
        System.Action OpenChartTemplates,
        System.Action OpenWorkspaceProfiles,
        System.Action AddAccount,
        System.Action Close);

    /// <summary>
    /// Forced so the first render happens even if the state's signature matches the initial empty
    /// one.
    /// </summary>
    internal void Attach(TerminalState state, Actions actions) { _state = state; _actions = actions; Refresh(force: true); }

    /// <summary>
    /// Script contents are not in the signature, so the refresh must be forced for library changes
    /// to show.
    /// </summary>
    internal void SetScripts(IReadOnlyDictionary<string, MScriptWindow.SavedScript> scripts)
    {
        _scripts = scripts;
        Refresh(force: true);
    }

    internal void Refresh(bool force = false)
    {
        // A pointer gesture is in flight. Keep the rows intact rather than
        // rebuild controls while the pointer is captured. A forced refresh
        // clears the signature so the first refresh after release rebuilds.
        if (_scriptPointer is not null)
        {
            if (force)
            {
                _signature = "";
            }
            return;
        }

        // Before Attach there is nothing to render.
        if (_state is null || _actions is null) return;
        var state = _state;
        var actions = _actions;
        var accounts = state.RememberedAccounts;
        var algoDeployments = state.AlgoDeployments;
        // Materialised once because it is enumerated for the signature, the count and the row
        // loop.
        var baskets = state.Baskets.ToList();
        var canChoose = state.CanChooseAccount;
        // Structure only (names, brokers, opaque ids), never script text. Saved
        // edits arrive through _scripts via SetScripts, which forces the refresh.
        var signature = $"{canChoose}|{string.Join(",", accounts.Select(a => $"{a.BrokerKey}:{a.BrokerName}:{a.AccountNumber}:{a.IsDemo}:{state.IsCurrentAccount(a)}"))}|" +
            $"{string.Join(",", algoDeployments.Select(b => $"{b.Id}:{b.Status}:{b.Label}"))}|" +
            $"{string.Join(",", baskets.Select(b => $"{b.BasketId}:{b.Status}:{b.Rule?.SymbolId}"))}|{string.Join(",", _collapsed.OrderBy(x => x))}";
        // Nothing structural changed and the registry is the same instance, so the existing rows
        // stay, along with their focus and flyouts.
        if (!force && signature == _signature && ReferenceEquals(_displayedRegistry, state.Brokers))
        {
            return;
        }

        _signature = signature;
        _displayedRegistry = state.Brokers;
        _rows.Children.Clear();
        // An empty count string makes TreeRow add no detail column.
        AddGroup("accounts", "user-circle", "Accounts", accounts.Count == 0 ? "" : accounts.Count.ToString(),
            trailing: AddAccountButton(canChoose || state.IsPreview, actions));
        if (!_collapsed.Contains("accounts"))
        {
            if (accounts.Count == 0)
            {
                // Shown only when no accounts are remembered, above the (then empty) broker loop.
                AddChild("login", "Sign in…", actions.AddAccount, true);
            }
            // One broker node per BrokerKey, in order of each key's first appearance. Its display
            // name comes from the group's first account.
            foreach (var broker in accounts.GroupBy(account => account.BrokerKey))
            {
                var key = "broker:" + broker.Key;
                var brokerName = broker.First().BrokerName;
                var expanded = !_collapsed.Contains(key);
                // Brand logo from the runtime registry; falls back to the
                // broker stored with the saved account.
                var info = state.Brokers.FirstOrDefault(item => item.BrokerKey == broker.Key) ?? broker.First().ToBroker();
                // The "broker:" prefix keeps broker keys apart from group keys such as "accounts"
                // in the shared _collapsed set.
                AddRow(TreeRow(1, new BrokerLogo(info, 16), brokerName, expanded), () => Toggle(key), $"{brokerName}, {(expanded ? "expanded" : "collapsed")}");
                if (!expanded)
                {
                    continue;
                }
                foreach (var account in broker)
                {
                    var current = state.IsCurrentAccount(account);
                    var row = TreeRow(2, Icon("user-circle", current ? "green" : "muted"), account.AccountNumber, detail: account.IsDemo ? "Demo" : null, muted: !current, bold: current);
                    // The current account's row gets no click action, and other rows switch to
                    // their account. A right-click opens the menu either way.
                    var button = AddRow(row, current ? null : () => state.SwitchAccount(account), current
                        ? $"{brokerName} {account.AccountNumber}, current account" : $"Switch to {brokerName} {account.AccountNumber}");
                    if (current)
                    {
                        button.Background = Res("MxSurfaceRaised");
                    }
                    // Yields ids like "navigator.account.<BrokerKey>.<AccountNumber>", the prefix
                    // AccountRowsForTests filters on.
                    AutomationProperties.SetAutomationId(button, "navigator.account." + account.BrokerKey + "." + account.AccountNumber);
                    button.ContextFlyout = AccountMenu(state, actions, account, current, canChoose);
                }
            }
        }
        // Passing an open action makes this group a link with no chevron, so its entry in
        // _collapsed never hides anything.
        AddGroup("indicators", "math-function", "Indicators", "", actions.OpenIndicatorLibrary);

        // Algo Hub: each deployment is a row that opens the Algo Hub.
        AddGroup("algo", "robot", "Algo Hub", algoDeployments.Count == 0 ? "" : algoDeployments.Count.ToString());
        if (!_collapsed.Contains("algo"))
        {
            if (algoDeployments.Count == 0)
            {
                AddChild("external-link", "Open Algo Hub", actions.OpenAlgoHub, true);
            }
            foreach (var deployment in algoDeployments)
            {
                // Only ACTIVE, in any case, gets the green icon. Every deployment row opens the
                // Algo Hub rather than a specific deployment.
                var live = deployment.Status.Equals("ACTIVE", System.StringComparison.OrdinalIgnoreCase);
                var row = TreeRow(1, Icon("robot", live ? "green" : "muted"), TerminalState.DisplayAlgoDeployment(deployment), detail: StatusWord(deployment.Status));
                AddRow(row, actions.OpenAlgoHub, TerminalState.DisplayAlgoDeployment(deployment) + ", " + StatusWord(deployment.Status));
            }
        }

        AddGroup("mscript", "code", "MScript", "");
        if (!_collapsed.Contains("mscript"))
        {
            AddChild("pencil", "Composer…", actions.OpenMScript, false);
            // Nested toggle reusing _collapsed with the "script-library" key, which starts
            // collapsed.
            var libraryOpen = !_collapsed.Contains("script-library");
            AddRow(TreeRow(1, Icon("folders", null), "Library", expanded: libraryOpen), () => Toggle("script-library"), $"MScript Library, {(libraryOpen ? "expanded" : "collapsed")}");
            if (libraryOpen)
            {
                // Uncategorised scripts sit at depth 2, directly under Library and before any
                // category folder.
                foreach (var (key, script) in _scripts.Where(item => item.Value.Category is null))
                {
                    AddScriptRow(key, script.Name, actions);
                }
                // Each category becomes a depth-2 folder with its script count. Its scripts render
                // at depth 3 only when the folder is open.
                foreach (var group in _scripts.Where(item => item.Value.Category is not null).GroupBy(item => item.Value.Category!))
                {
                    var category = group.Key;
                    var categoryOpen = _expandedStudyCategories.Contains(category);
                    AddRow(TreeRow(2, Icon(categoryOpen ? "folder-open" : "folder", null), category, expanded: categoryOpen, detail: group.Count().ToString()), () =>
                    {
                        // Remove returns false when the category was absent, so this adds it
                        // instead, toggling membership in one line.
                        if (!_expandedStudyCategories.Remove(category)) _expandedStudyCategories.Add(category);
                        Refresh(force: true);
                    }, category + ", " + (categoryOpen ? "expanded" : "collapsed"));
                    if (!categoryOpen)
                    {
                        continue;
                    }
                    foreach (var (scriptId, script) in group)
                    {
                        AddScriptRow(scriptId, script.Name, actions, 3);
                    }
                }
            }
        }

        AddGroup("baskets", "basket", "Baskets", baskets.Count == 0 ? "" : baskets.Count.ToString());
        if (!_collapsed.Contains("baskets"))
        {
            if (baskets.Count == 0)
            {
                AddChild("basket", "Symbol baskets…", actions.OpenBaskets, true);
            }
            foreach (var basket in baskets)
            {
                // Uses the rule's SymbolId when it is non-empty. Otherwise it falls back to
                // BasketId, which also covers a null Rule.
                var label = basket.Rule?.SymbolId is { Length: > 0 } expression ? expression : basket.BasketId;
                AddChild("basket", label, actions.OpenBaskets, detail: StatusWord(basket.Status));
            }
        }
        AddGroup("templates", "template", "Templates", "");
        if (!_collapsed.Contains("templates"))
        {
            AddChild("chart-candle", "Chart templates…", actions.OpenChartTemplates, false);
            AddChild("layout-dashboard", "Workspace profiles…", actions.OpenWorkspaceProfiles, false);
        }
    }

    /// <summary>
    /// Upper-cases first, so "active" maps to "Running". Unknown values are title-cased, e.g.
    /// "pending" becomes "Pending". The explicit "" arm keeps other[0] from indexing an empty
    /// string.
    /// </summary>
    private static string StatusWord(string status) => status.ToUpperInvariant() switch
    {
        "ACTIVE" => "Running",
        "PAUSED" => "Paused",
        "STOPPED" => "Stopped",
        "ERROR" => "Error",
        "TRIGGERED" => "Triggered",
        "CLOSING" => "Closing",
        "CLOSED" => "Closed",
        "" => "",
        var other => char.ToUpperInvariant(other[0]) + other[1..].ToLowerInvariant(),
    };

    // Double-tapping a script row (or pressing Enter) attaches the script;
    // dragging it drops it at a screen point. A Button would swallow the
    // double tap (its Click handler marks the event handled), so this entry
    // is a focusable ContentControl with no click handler.
    private void AddScriptRow(string key, string name, Actions actions, int depth = 2)
    {
        var content = TreeRow(depth, Icon("file-code", null), name);
        // A transparent brush, unlike a null background, makes the whole row width hit-testable
        // for pointer events.
        content.Background = new SolidColorBrush(Colors.Transparent);
        var entry = new ContentControl
        {
            Content = content, Height = 22, IsTabStop = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.None,
        };
        AutomationProperties.SetName(entry, name);
        ToolTipService.SetToolTip(entry, $"Double-click to attach {name}, or drag it onto a chart");
        // Per-row gesture state captured by the handlers below. It is reset on every press.
        var start = new Windows.Foundation.Point();
        var dragging = false;

        entry.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(null);
            // Ignores the press if another script pointer is already tracked, the left button is
            // not down, or capture fails. Setting _scriptPointer then defers any rebuild.
            if (_scriptPointer is not null || !point.Properties.IsLeftButtonPressed || !entry.CapturePointer(e.Pointer)) return;
            _scriptPointer = e.Pointer.PointerId;
            // GetCurrentPoint(null) is window-relative, so start and end share one coordinate
            // space regardless of scrolling.
            start = point.Position;
            dragging = false;
            entry.Focus(FocusState.Pointer);
            e.Handled = true;
        };
        entry.PointerMoved += (_, e) =>
        {
            if (_scriptPointer != e.Pointer.PointerId || dragging) return;
            var current = e.GetCurrentPoint(null).Position;
            // Five pixels on either axis counts as a drag, e.g. start (100,40) to (103,46): dy is
            // 6, so dragging. After that, further moves return early.
            dragging = System.Math.Abs(current.X - start.X) >= 5 || System.Math.Abs(current.Y - start.Y) >= 5;
            if (dragging) entry.Opacity = 0.55;
        };
        entry.PointerReleased += (_, e) =>
        {
            if (_scriptPointer != e.Pointer.PointerId) return;
            var end = e.GetCurrentPoint(null).Position;
            // The end point is also checked, because a fast gesture may release before any move
            // crossed the threshold.
            if (dragging || System.Math.Abs(end.X - start.X) >= 5 || System.Math.Abs(end.Y - start.Y) >= 5)
            {
                // Converts the window-local point to screen coordinates for this row's AppWindow,
                // so the receiver can find the chart under it.
                actions.DropScript(key, ContentCoordinateConverter.CreateForWindowId(entry.XamlRoot.ContentIslandEnvironment.AppWindowId).ConvertLocalToScreen(end));
                e.Handled = true;
            }
            // Releasing capture leads to PointerCaptureLost, where cleanup happens for both
            // release and any other loss of capture.
            entry.ReleasePointerCapture(e.Pointer);
        };
        entry.PointerCaptureLost += (_, e) =>
        {
            if (_scriptPointer != e.Pointer.PointerId) return;
            // Clearing the pointer re-enables refresh. A non-forced Refresh then rebuilds if a
            // forced one was deferred, since that emptied _signature.
            _scriptPointer = null;
            dragging = false;
            entry.Opacity = 1;
            Refresh();
        };
        // Handled here because the row has no Click handler that would otherwise consume the
        // double tap.
        entry.DoubleTapped += (_, e) =>
        {
            e.Handled = true;
            actions.AttachScript(key);
        };
        // IsTabStop lets the row take keyboard focus, so Enter is the keyboard route to attaching.
        entry.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) { e.Handled = true; actions.AttachScript(key); }
        };
        _rows.Children.Add(entry);
    }

    private static Button AddAccountButton(bool enabled, Actions actions)
    {
        // Enabled state is fixed per rebuild from canChoose or preview, and a rebuild replaces the
        // button.
        var button = new Button
        {
            Content = new Ico { Kind = "plus", FontSize = 13 }, Padding = new Thickness(0),
            Style = (Style)Application.Current.Resources["MxToolButton"], IsEnabled = enabled, Height = 20, MinWidth = 24,
        };
        ToolTipService.SetToolTip(button, "Add account");
        AutomationProperties.SetName(button, "Add account");
        AutomationProperties.SetAutomationId(button, AddAccountId);
        button.Click += (_, _) => actions.AddAccount();
        return button;
    }

    private static MenuFlyout AccountMenu(TerminalState state, Actions actions, SavedAccount account, bool current, bool canChoose)
    {
        var menu = new MenuFlyout();
        // The current account offers session actions that are disabled in preview. Other accounts
        // get switch and forget, gated by canChoose.
        if (current)
        {
            menu.Items.Add(ChartMenu.Action("Disconnect", "plug-connected-x", state.DisconnectSession, !state.IsPreview));
            menu.Items.Add(ChartMenu.Action("Sign Out (forget this account)", "logout", state.Logout, !state.IsPreview));
        }
        else
        {
            menu.Items.Add(ChartMenu.Action($"Switch to {account.AccountNumber}", "plug-connected", () => state.SwitchAccount(account), canChoose));
            menu.Items.Add(ChartMenu.Action("Forget Saved Account", "trash", () => state.ForgetAccount(account), canChoose));
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        // Appended to every account menu after a separator, using the same enablement as the
        // group's plus button.
        menu.Items.Add(ChartMenu.Action("Add Account…", "plus", actions.AddAccount, canChoose || state.IsPreview));
        return menu;
    }

    private void Toggle(string key)
    {
        // Remove returning false means the key was expanded, so it becomes collapsed. A plain
        // Refresh suffices because _collapsed is part of the signature.
        if (!_collapsed.Remove(key))
        {
            _collapsed.Add(key);
        }
        Refresh();
    }

    private void AddGroup(string key, string glyph, string label, string count, System.Action? open = null, Button? trailing = null)
    {
        // A group with a destination opens it and shows no expand chevron.
        // Groups without one expand and collapse.
        var row = TreeRow(0, Icon(glyph, null), label, expanded: open is null ? !_collapsed.Contains(key) : null, detail: count);
        // Automation names read like "Algo Hub, collapsed" for toggles or "Open Indicators" for
        // links.
        AddRow(row, open ?? (() => Toggle(key)), open is null ? $"{label}, {(_collapsed.Contains(key) ? "collapsed" : "expanded")}" : $"Open {label}", trailing);
    }

    private void AddChild(string glyph, string label, System.Action action, bool muted = false, string? detail = null)
    {
        // Children sit at depth 1 with no chevron. The muted flag switches the label to the
        // secondary text brush.
        var row = TreeRow(1, Icon(glyph, null), label, null, detail, muted);
        AddRow(row, action, label);
    }

    private static Ico Icon(string glyph, string? tone = null) => new() { Kind = glyph, Tone = tone, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    private static Grid TreeRow(int depth, FrameworkElement icon, string label, bool? expanded = null, string? detail = null, bool muted = false, bool bold = false)
    {
        // Indents 16 per level from a base of 8, e.g. depth 2 gives 40 on the left. The columns
        // are chevron (12), icon (16), then the label taking the rest.
        var row = new Grid { Padding = new Thickness(8 + (16 * depth), 0, 8, 0), ColumnSpacing = 4 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (expanded is { } open)
        {
            // No column is set, so the chevron lands in column 0.
            row.Children.Add(new Ico { Kind = open ? "chevron-down" : "chevron-right", Tone = "muted", FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        }
        Grid.SetColumn(icon, 1);
        row.Children.Add(icon);
        var text = Text(label, muted ? "MxSecondaryText" : "MxPrimaryText", bold);
        Grid.SetColumn(text, 2);
        row.Children.Add(text);
        // A fourth auto-width column is added only for a non-empty detail, so empty counts take no
        // space.
        if (!string.IsNullOrEmpty(detail))
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var d = Text(detail!, "MxTertiaryText", false);
            Grid.SetColumn(d, 3);
            row.Children.Add(d);
        }
        return row;
    }

    private Button AddRow(Grid content, System.Action? action, string name, Button? trailing = null)
    {
        // The row button sets an explicit transparent background, no border and
        // no corner radius, so it reads as a tree row rather than a button.
        var button = new Button
        {
            Content = content, Height = 22, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
            IsEnabled = true,
        };
        AutomationProperties.SetName(button, name);
        // A null action leaves the button enabled but inert, as with the current-account row.
        if (action is not null)
        {
            button.Click += (_, _) => action();
        }
        if (trailing is null)
        {
            _rows.Children.Add(button);
        }
        else
        {
            // The trailing control is right-aligned in an auto column beside the star-width row
            // button, inside a host Grid.
            trailing.HorizontalAlignment = HorizontalAlignment.Right;
            trailing.VerticalAlignment = VerticalAlignment.Center;
            trailing.Margin = new Thickness(0, 0, 4, 0);
            var host = new Grid();
            // The trailing button sits beside the row button in the same grid row.
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(trailing, 1);
            host.Children.Add(button);
            host.Children.Add(trailing);
            _rows.Children.Add(host);
        }
        // Returns the row button even when it is wrapped, so callers style and tag the row rather
        // than the host.
        return button;
    }

    private static TextBlock Text(string text, string brush, bool bold = false) => new() { Text = text, FontSize = 12, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Res(brush), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Looks up brushes by key in the application resources and casts them. All text and
    /// backgrounds in the pane go through here.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}
