/*
 * Gathers the main window's chart tools. It opens the replay, strategy tester and script windows,
 * keeping one window each and clearing the reference when that window closes. It handles
 * indicators added from the library or dropped from a drag, saves and applies named chart
 * templates and workspace profiles in JSON files under `_stateDir` through one shared dialog,
 * edits pending orders by cancel and replace through `State`, and attaches navigator scripts to
 * the chart under a drop point. Most paths read and write the shared `State`, the active
 * `_indicators` manager and the chart-cell and window dictionaries, so any cell or window may be
 * gone by the time an awaited step resumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using JalroLia.State;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Needs a trading connection and a selected symbol. The window is built once with the symbol
    /// and timeframe current at that moment, so later clicks while it is open only re-theme and
    /// activate it. Its Closed handler clears the field so the next click builds a fresh one.
    /// </summary>
    private void OnBarReplay(object sender, RoutedEventArgs args)
    {
        if (!State.IsConnectedForTrading || State.SelectedSymbolId is not { } id) return;
        if (_replayWindow is null)
        {
            _replayWindow = new BarReplayWindow(State, id, State.TimeframeWire);
            _replayWindow.Closed += (_, _) => _replayWindow = null;
        }
        ThemeManager.Apply(State.ThemeMode, _replayWindow);
        _replayWindow.Activate();
    }
    /// <summary>
    /// Works like the replay handler, and also passes the state folder to the tester. An open
    /// tester keeps the symbol and timeframe it was created with.
    /// </summary>
    private void OnStrategyTester(object sender, RoutedEventArgs args)
    {
        if (!State.IsConnectedForTrading || State.SelectedSymbolId is not { } id) return;
        if (_strategyWindow is null)
        {
            _strategyWindow = new StrategyTesterWindow(State, id, State.TimeframeWire, _stateDir);
            _strategyWindow.Closed += (_, _) => _strategyWindow = null;
        }
        ThemeManager.Apply(State.ThemeMode, _strategyWindow);
        _strategyWindow.Activate();
    }
    /// <summary>
    /// Closing either window runs its Closed handler, which clears the matching field.
    /// </summary>
    private void CloseHistoricalWindows()
    {
        _replayWindow?.Close();
        _strategyWindow?.Close();
    }

    /// <summary>
    /// The toggle menu item has already flipped `IsChecked` when this runs, so its new value is the
    /// wanted visibility.
    /// </summary>
    private void OnToggleIndicatorLibrary(object sender, RoutedEventArgs args)
    {
        SetIndicatorLibrary(MenuIndicatorLibrary.IsChecked);
    }

    /// <summary>
    /// Writes the flag back to the menu item so calls from elsewhere keep the menu in step, then
    /// `SyncPanels` lays the panels out again.
    /// </summary>
    internal void SetIndicatorLibrary(bool visible)
    {
        _showIndicatorLibrary = visible;
        MenuIndicatorLibrary.IsChecked = visible;
        SyncPanels();
    }

    /// <summary>
    /// The id "script" opens the script editor instead of adding an indicator. Other ids are
    /// ignored when no indicator manager exists.
    /// </summary>
    internal void AddLibraryIndicator(string id)
    {
        if (id == "script") { OpenMScript(); return; }
        _indicators?.Add(id);
    }

    /// <summary>
    /// Accepts a drag only when it carries one of the two indicator data formats, and offers it as
    /// a copy.
    /// </summary>
    private void OnIndicatorDragOver(object sender, DragEventArgs args)
    {
        if (args.DataView.Contains("application/x-sylerex-indicator") ||
            args.DataView.Contains("Sylerex.AlgoBot"))
        {
            args.AcceptedOperation = DataPackageOperation.Copy;
            args.Handled = true;
        }
    }

    /// <summary>
    /// When the payload holds both formats, the first one is read. A payload that is not a string
    /// ends the drop without marking it handled.
    /// </summary>
    private async void OnIndicatorDrop(object sender, DragEventArgs args)
    {
        if (!args.DataView.Contains("application/x-sylerex-indicator") &&
            !args.DataView.Contains("Sylerex.AlgoBot"))
            return;
        var format = args.DataView.Contains("application/x-sylerex-indicator")
            ? "application/x-sylerex-indicator"
            : "Sylerex.AlgoBot";
        var defId = await args.DataView.GetDataAsync(format) as string;
        if (defId == null) return;
        if (defId == "script") { OpenMScript(); args.Handled = true; return; }
        _indicators.Add(defId);
        args.Handled = true;
    }

    /// <summary>
    /// Both handlers share `ShowLayoutsAsync`. They differ only in dialog title, file name, and how
    /// an entry is captured, applied and named.
    /// </summary>
    private async void OnChartTemplates(object sender, RoutedEventArgs args) =>
        await ShowLayoutsAsync(
            "Chart Templates", "chart-templates.json",
            name => CaptureChartTemplate(name), template => ApplyChartTemplate(template),
            template => template.Name);

    private async void OnWorkspaceProfiles(object sender, RoutedEventArgs args) =>
        await ShowLayoutsAsync(
            "Workspace Profiles", "workspace-profiles.json",
            name => CaptureWorkspaceProfile(name), profile => ApplyWorkspaceProfile(profile),
            profile => profile.Name);

    /// <summary>
    /// Stores the colour sets for both values of the `Capture` flag, so one template carries both.
    /// Without an indicator manager the indicator list is stored as "[]".
    /// </summary>
    internal ChartTemplate CaptureChartTemplate(string name) =>
        new(name, State.ChartTypeIndex, State.ChartShowsVolume, State.ChartShowsGrid,
            _indicators?.StoredJson() ?? "[]",
            _chartColors.Capture(true), _chartColors.Capture(false),
            _chartColors.GridStyle, _chartColors.PriceLineMode);

    /// <summary>
    /// Indicators are restored first, then chart settings and colours. The chart type is clamped to
    /// the picker, so a stored 7 with five picker items becomes 4. Colours are re-applied for the
    /// current dialog theme and saved, so the template's colours persist past this session.
    /// </summary>
    internal void ApplyChartTemplate(ChartTemplate template)
    {
        _indicators?.ApplyStored(template.Indicators);
        State.ChartTypeIndex = Math.Clamp(template.ChartType, 0, ChartTypePicker.Items.Count - 1);
        State.ChartShowsVolume = template.ShowVolume;
        State.ChartShowsGrid = template.ShowGrid;
        _chartColors.ApplyTemplate(template);
        ApplyChartSettings();
        ApplyChartColors(DialogTheme == ElementTheme.Dark);
        _chartColors.Save();
    }

    /// <summary>
    /// A missing bottom-tab selection is stored as "Positions". The ticket mode is stored as an
    /// index; `ApplyWorkspaceProfile` clamps it, so an out-of-range value such as -1 comes back as
    /// the first mode.
    /// </summary>
    internal WorkspaceProfile CaptureWorkspaceProfile(string name) =>
        new(
            name, State.ShowsWatchlistPanel, State.ShowsToolboxPanel, State.ShowsTopToolbar,
            State.ShowsAssistantPanel, State.ShowsTradePanel, State.ShowsQuickTrade,
            BottomTabs.SelectedItem?.Text ?? "Positions", State.SelectedSymbolId, State.TimeframeWire,
            TicketMode.Items.IndexOf(TicketMode.SelectedItem), CaptureChartGrid());

    /// <summary>
    /// Panel flags are applied first. A saved chart grid is restored only when the profile has one
    /// and there are quick-trade symbols. Otherwise the single symbol opens only if it is still a
    /// quick-trade symbol, and the timeframe switches only if it matches a known timeframe wire
    /// value.
    /// </summary>
    internal void ApplyWorkspaceProfile(WorkspaceProfile profile)
    {
        State.ShowsWatchlistPanel = profile.Watchlist;
        State.ShowsToolboxPanel = profile.Toolbox;
        State.ShowsTopToolbar = profile.Toolbar;
        State.ShowsAssistantPanel = profile.Assistant;
        State.ShowsTradePanel = profile.Trade;
        State.SetQuickTradeVisible(profile.QuickTrade);
        if (profile.ChartGrid is { } grid && State.QuickTradeSymbols.Any()) RestoreChartGrid(grid);
        else
        {
            if (profile.Symbol is { } symbol && State.QuickTradeSymbols.Contains(symbol))
                OpenChartSymbol(symbol, true);
            if (Timeframes.Any(timeframe => timeframe.Wire == profile.Timeframe))
                OnTimeframeButton(profile.Timeframe);
        }
        // A bottom tab whose text no longer exists is skipped rather than selected.
        if (BottomTabs.Items.Any(tab => tab.Text == profile.BottomTab)) SelectBottomTab(profile.BottomTab);
        TicketMode.SelectedItem = TicketMode.Items[Math.Clamp(profile.TicketMode, 0, TicketMode.Items.Count - 1)];
    }

    /// <summary>
    /// Runs a modal list of named entries backed by one JSON file. `entries` in memory is the
    /// source of truth, and every save rewrites the whole file from it. `name` supplies both the
    /// list labels and the case-insensitive key that decides whether a save replaces an entry or
    /// adds a new one.
    /// </summary>
    private async Task ShowLayoutsAsync<T>(
        string title, string filename, Func<string, T> capture,
        Action<T> apply, Func<T, string> name) where T : class
    {
        var path = Path.Combine(_stateDir, filename);
        // The folder must exist before `Save` writes the file.
        Directory.CreateDirectory(_stateDir);
        List<T> entries;
        // A missing, unreadable or malformed file, or JSON null, yields an empty list. A file that
        // exists but can't be read is never written over, so its entries are not lost.
        var unreadable = false;
        try { entries = JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? []; }
        catch { entries = []; unreadable = File.Exists(path); }
        // `title[..^1]` drops the last character, so "Chart Templates" gives the default name
        // "Chart Template".
        var field = new TextBox
        {
            Header = "Name",
            Text = title[..^1],
            FontFamily = new FontFamily("Segoe UI Variable Text"),
        };
        var status = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords, FontSize = 12 };
        var list = new ListView { MaxHeight = 240, BorderThickness = new Thickness(1) };
        // Index of the row armed for deletion. It drives the two-press delete and the warning
        // label that `Refill` shows on that row.
        int? deleteIndex = null;
        void Save() => File.WriteAllText(path,
            JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        // Rebuilds the item list from `entries`, so callers set `SelectedIndex` again afterwards.
        void Refill() => list.ItemsSource = entries.Select((entry, index) =>
            index == deleteIndex ? $"Press Delete again · {name(entry)}" : name(entry)).ToList();
        // Copying the selected name into the field lets Save Current overwrite that entry, since
        // names match case-insensitively.
        void Select()
        {
            var index = list.SelectedIndex;
            if (index < 0 || index >= entries.Count) return;
            field.Text = name(entries[index]);
            status.Text = $"{name(entries[index])} selected.";
        }
        Refill();
        list.SelectionChanged += (_, _) => Select();
        var panel = new StackPanel { Spacing = 9, MinWidth = 360 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Saved {title.ToLowerInvariant()}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        panel.Children.Add(field);
        panel.Children.Add(list);
        var delete = new Button { Content = "Delete", IsEnabled = false };
        // The first press arms the selected row and relabels it. A second press on the same index
        // removes it and saves. For example, pressing Delete on row 2 sets `deleteIndex` to 2, and
        // pressing again deletes row 2. Pressing with another row selected re-arms that row
        // instead.
        delete.Click += (_, _) =>
        {
            var index = list.SelectedIndex;
            if (index < 0 || index >= entries.Count) return;
            var label = name(entries[index]);
            if (deleteIndex != index)
            {
                deleteIndex = index;
                Refill();
                list.SelectedIndex = index;
                status.Text = $"Press Delete again to remove {label}.";
                return;
            }
            entries.RemoveAt(index);
            deleteIndex = null;
            Save();
            Refill();
            list.SelectedIndex = -1;
            status.Text = $"Deleted {label}.";
        };
        // The delete button sits in the first auto column and the status text stretches across the
        // star column.
        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(delete, 0);
        actions.Children.Add(delete);
        Grid.SetColumn(status, 1);
        actions.Children.Add(status);
        panel.Children.Add(actions);
        // Delete is enabled only while a real entry is selected.
        void EnableDelete()
        {
            delete.IsEnabled = list.SelectedIndex >= 0 && list.SelectedIndex < entries.Count;
        }
        list.SelectionChanged += (_, _) => EnableDelete();
        // The name is trimmed, and an empty name asks for one. The prompt lowercases only the
        // first letter and trims trailing "s", so "Chart Templates" gives "Name this chart
        // Template.".
        void SaveCurrent()
        {
            var label = field.Text.Trim();
            if (label == "")
            {
                status.Text = $"Name this {title[..1].ToLowerInvariant()}{title[1..].TrimEnd('s')}.";
                return;
            }
            // Refusing to save here keeps an unreadable file from being replaced by a list that
            // holds only the new entry.
            if (unreadable)
            {
                status.Text = $"The saved {title.ToLowerInvariant()} could not be read.";
                return;
            }
            // A name matching an existing entry case-insensitively replaces that entry in place,
            // so "scalp" overwrites "Scalp" and takes its spelling. Any other name is inserted at
            // the top. Saving clears any armed delete.
            var entry = capture(label);
            var existing = entries.FindIndex(value =>
                string.Equals(name(value), label, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0) entries[existing] = entry; else entries.Insert(0, entry);
            deleteIndex = null;
            Save();
            Refill();
            list.SelectedIndex = entries.IndexOf(entry);
            EnableDelete();
            status.Text = $"Saved {label}.";
        }
        // Applies the entry and leaves the dialog open, so several entries can be tried in turn.
        void ApplySelected()
        {
            var index = list.SelectedIndex;
            if (index < 0 || index >= entries.Count) return;
            apply(entries[index]);
            status.Text = $"Applied {name(entries[index])}.";
        }
        // The primary button saves rather than closes, because its click handler cancels the
        // close.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = title,
            PrimaryButtonText = "Save Current",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            Content = panel,
        };
        // Enter in the name field saves and Escape hides the dialog. Both are marked handled so
        // the dialog does not also react to the key.
        field.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Enter) { args.Handled = true; SaveCurrent(); }
            else if (args.Key == VirtualKey.Escape) { args.Handled = true; dialog.Hide(); }
        };
        // A double-tap or Enter on the list applies the selected entry.
        list.DoubleTapped += (_, _) => ApplySelected();
        list.KeyDown += (_, args) => { if (args.Key == VirtualKey.Enter) ApplySelected(); };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            SaveCurrent();
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Requires a pending row in the sender's `Tag` that `State` says can be edited. The dialog
    /// edits only the volume, starting from the row's current value.
    /// </summary>
    private async void OnEditPendingOrder(object sender, RoutedEventArgs args)
    {
        if (sender is not FrameworkElement { Tag: PendingRow row } || !State.CanEditPendingOrder(row)) return;
        var field = new TextBox
        {
            Header = "Replacement volume",
            Text = row.Volume,
            FontFamily = new FontFamily("Segoe UI Variable Text"),
        };
        var status = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords, FontSize = 12 };
        var panel = new StackPanel { Spacing = 9, MinWidth = 305 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{row.Symbol} · {row.TypeLabel} · {row.PendingOrderId}",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(field);
        panel.Children.Add(status);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = "Edit Pending Volume",
            PrimaryButtonText = "Cancel and Replace",
            CloseButtonText = "Keep Current Order",
            DefaultButton = ContentDialogButton.Primary,
            Content = panel,
            IsPrimaryButtonEnabled = State.CanEditPendingOrder(row),
        };
        // Focusing and selecting the volume once the dialog is open lets typing replace it at
        // once.
        dialog.Opened += (_, _) =>
        {
            field.Focus(FocusState.Programmatic);
            field.SelectAll();
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Only the volume changes; the trigger and the protection levels are sent as they stand.
            var failure = State.EditPendingOrder(row, field.Text, row.TriggerPrice, Level(row.StopLoss), Level(row.TakeProfit));
            // A failure message keeps the dialog open and shows the reason. On success, the
            // toolbox and the Pending Orders tab are shown so the replacement order is visible.
            args.Cancel = failure != null;
            status.Text = failure ?? "";
            if (failure == null) { State.ShowsToolboxPanel = true; SelectBottomTab("Pending Orders"); }
        };
        await dialog.ShowAsync();

        // The dash placeholder and a zero level both mean no level.
        static string Level(string value) => value == "—" || DecimalStringOrder.Compare(value, "0") == 0 ? "" : value;
    }

    private void OnPositionRowDoubleTapped(object sender, DoubleTappedRoutedEventArgs args)
    {
        // A double-tap that lands on a button inside the row is ignored. Otherwise the dialog opens
        // only when the position still exists, using the live row.
        if (sender is not Panel { Tag: PositionRow row } || OnRowButton(args.OriginalSource, sender) ||
            State.Positions.FirstOrDefault(value => value.PositionId == row.PositionId) is not { } refreshed)
            return;
        // The dialog is built from the refreshed position, not from the row captured by the tapped
        // panel.
        ShowCloseDialogForRow(refreshed);
    }

    /// <summary>
    /// Uses the same button filter and live lookup as position rows, then opens the full pending
    /// edit in Modify mode.
    /// </summary>
    private void OnPendingRowDoubleTapped(object sender, DoubleTappedRoutedEventArgs args)
    {
        if (sender is not Panel { Tag: PendingRow tapped } || OnRowButton(args.OriginalSource, sender) ||
            State.Pending.FirstOrDefault(value => value.PendingOrderId == tapped.PendingOrderId) is not { } row)
            return;
        ShowPendingEditFromChart(row, TradeDialAction.Modify);
    }

    /// <summary>
    /// Walks up the visual tree from the element that got the tap and stops at the row itself or at
    /// the root. It returns true when a button lies in between, so taps on row buttons keep their
    /// own behaviour.
    /// </summary>
    private static bool OnRowButton(object source, object row)
    {
        for (var parent = source as DependencyObject; parent != null && !ReferenceEquals(parent, row);
             parent = VisualTreeHelper.GetParent(parent))
            if (parent is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase) return true;
        return false;
    }

    /// <summary>
    /// Also reached from the chart with a specific action, which `BuildPendingEditDialog` uses to
    /// choose what to focus.
    /// </summary>
    internal void ShowPendingEditFromChart(PendingRow row, TradeDialAction action)
    {
        // The live pending list is read before editing; a missing order is treated as no longer
        // active.
        if (State.Pending.FirstOrDefault(value => value.PendingOrderId == row.PendingOrderId) is { } refreshed)
        {
            row = refreshed;
        }
        else
        {
            RunLog.Line($"Pending edit cancelled: order no longer active · {row.PendingOrderId}");
            return;
        }
        ShowPendingEditDialog(row, action);
    }

    /// <summary>
    /// Builds the dialog without showing it; the caller shows it. Each field starts empty when the
    /// stored value is the dash placeholder or compares equal to "0" under `DecimalStringOrder`.
    /// The stop and take fields are tied to `ProtectionDraftFields`, whose suggestion callback
    /// reads the trigger text at call time, so suggestions follow the edited trigger.
    /// </summary>
    internal ContentDialog BuildPendingEditDialog(
        PendingRow row, TradeDialAction action = TradeDialAction.Modify)
    {
        TextBox Field(string header, string value)
        {
            return new TextBox
            {
                Header = header,
                Text = value == "—" || DecimalStringOrder.Compare(value, "0") == 0 ? "" : value,
                FontFamily = new FontFamily("Segoe UI Variable Text"),
            };
        }
        var volume = Field("Volume", row.Volume);

        var trigger = Field("Trigger price", row.TriggerPrice);
        var stop = Field("Stop Loss", row.StopLoss);
        var take = Field("Take Profit", row.TakeProfit);
        var drafts = new ProtectionDraftFields(
            stop, take, () => State.SuggestedPendingProtection(row.Symbol, trigger.Text, row.Side));
        // Each trigger edit asks the draft helper to refresh against the new trigger price.
        trigger.TextChanged += (_, _) => drafts.Refresh(true);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        var panel = new StackPanel { Spacing = 9, MinWidth = 305 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{row.Symbol} · {row.TypeLabel} · {row.PendingOrderId}",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(volume);
        panel.Children.Add(trigger);
        panel.Children.Add(stop);
        panel.Children.Add(take);
        panel.Children.Add(status);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = "Edit Pending Order",
            PrimaryButtonText = "Cancel and Replace",
            CloseButtonText = "Keep Current Order",
            Content = panel,
            IsPrimaryButtonEnabled = State.CanEditPendingOrder(row),
        };
        // On open, the draft helper gets the requested action. For the stop-loss or take-profit
        // actions, that field is focused and selected.
        dialog.Opened += (_, _) =>
        {
            drafts.Request(action);
            if (action is TradeDialAction.StopLoss or TradeDialAction.TakeProfit)
            {
                var focused = action == TradeDialAction.StopLoss ? stop : take;
                focused.Focus(FocusState.Programmatic);
                focused.SelectAll();
            }
        };
        // All four edited values are sent. As in the volume-only dialog, a failure message keeps
        // the dialog open, and success reveals the Pending Orders tab.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var failure = State.EditPendingOrder(row, volume.Text, trigger.Text, stop.Text, take.Text);
            args.Cancel = failure != null;
            status.Text = failure ?? "";
            if (failure == null) { State.ShowsToolboxPanel = true; SelectBottomTab("Pending Orders"); }
        };
        return dialog;
    }

    /// <summary>
    /// The panel shows only while `State` holds a notice. Restore is visible only when the notice
    /// allows it, and enabled only when connected and ticket submission is not blocked. Dismiss is
    /// disabled while an edit is in flight.
    /// </summary>
    private void RefreshPendingEditNotice()
    {
        var notice = State.PendingOrderEditNotice;
        PendingEditNoticePanel.Visibility = notice == null ? Visibility.Collapsed : Visibility.Visible;
        PendingEditNoticeText.Text = notice?.Message ?? "";
        PendingRestoreButton.Visibility = notice?.CanRestore == true ? Visibility.Visible : Visibility.Collapsed;
        PendingRestoreButton.IsEnabled = State.IsConnectedForTrading && !State.TicketSubmissionBlocked;
        PendingEditDismissButton.IsEnabled = !State.PendingOrderEditInFlight;
    }

    private void OnRestorePendingOrder(object sender, RoutedEventArgs args)
    {
        // An exception escaping the click handler reaches no caller, so it is logged here instead.
        try { State.RestoreOriginalPendingOrder(); }
        catch (Exception failure) { RunLog.Line($"Pending restore failed unexpectedly: {failure}"); }
    }

    private void OnDismissPendingEditNotice(object sender, RoutedEventArgs args) =>
        State.DismissPendingEditNotice();

    /// MARK: Chart scripts

    private IEnumerable<SecondaryChartPane> ScriptPanes =>
        _gridPanes.Values.Concat(_chartWindows.Values.Select(window => window.Pane));

    /// <summary>
    /// Loads the navigator scripts, then polls chart scripts every 350 ms. The timer comes from
    /// this window's dispatcher queue, so each tick runs on the UI thread.
    /// </summary>
    private void InitializeScripts()
    {
        RefreshNavigatorScripts();
        _scriptPoll = DispatcherQueue.CreateTimer();
        _scriptPoll.Interval = TimeSpan.FromMilliseconds(350);
        _scriptPoll.Tick += (_, _) => PollChartScripts();
        _scriptPoll.Start();
    }

    /// <summary>
    /// Keys carry a source prefix, so "example:RSI" and "saved:RSI" coexist. A repeated name within
    /// one source keeps the later entry. The library reader gets `RunLog.Line` for its messages.
    /// </summary>
    internal void RefreshNavigatorScripts()
    {
        var scripts = new Dictionary<string, MScriptWindow.SavedScript>();
        foreach (var example in MScriptWindow.ReadExamples()) scripts["example:" + example.Name] = example;
        foreach (var saved in MScriptWindow.ReadLibrary(
                     Path.Combine(_stateDir, "mscript-library.json"), RunLog.Line))
            scripts["saved:" + saved.Name] = saved;
        foreach (var study in MScriptWindow.BuiltInStudies) scripts["study:" + study.Category + "/" + study.Name] = study;
        _navigatorScripts = scripts;
        NavigatorPanel.SetScripts(scripts);
    }

    /// <summary>
    /// Finds the top-level window under the drop point and matches it against the floating chart
    /// windows, then against this window. Drops elsewhere are ignored. The screen point is
    /// converted into the matched window's coordinates. A floating window accepts only its own
    /// pane, while the main window tries the primary pane first and then each grid pane.
    /// </summary>
    private void DropNavigatorScript(string key, PointInt32 screen)
    {
        var hit = GetAncestor(WindowFromPoint(screen), 2);
        var window = _chartWindows.Values.FirstOrDefault(candidate =>
            candidate.AppWindow != null && GetAncestor(WindowNative.GetWindowHandle(candidate), 2) == hit);
        if (window is null && WindowNative.GetWindowHandle(this) != hit) return;
        var point = ContentCoordinateConverter.CreateForWindowId((window?.AppWindow ?? AppWindow)!.Id)
            .ConvertScreenToLocal(screen);
        if (window is not null)
        {
            if (Contains(window.Pane))
                _ = AttachNavigatorScriptAsync(key, window.Cell.Id, window);
        }
        else if (Contains(PrimaryChartPane)) _ = AttachNavigatorScriptAsync(key, _activeChartCell);
        else if (_gridPanes.Values.FirstOrDefault(Contains) is { } secondary)
            _ = AttachNavigatorScriptAsync(key, secondary.Cell.Id);

        // Hit-tests with the element's bounds mapped into window coordinates, using its top-left
        // corner and actual size.
        bool Contains(UIElement element) => new Windows.Foundation.Rect(
            element.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0)),
            new Windows.Foundation.Size(element.ActualSize.X, element.ActualSize.Y)).Contains(point);
    }

    /// <summary>
    /// Compiles off the UI thread, so state is checked again after the await. A closing window
    /// stops the attach. A floating window must still be registered under the same id as the same
    /// instance, and a grid cell must still be in `_chartCells`. The target cell defaults to the
    /// active chart cell.
    /// </summary>
    internal async Task AttachNavigatorScriptAsync(
        string key, Guid? cell, FloatingChartWindow? window = null)
    {
        if (!_navigatorScripts.TryGetValue(key, out var script)) return;
        var target = cell ?? _activeChartCell;
        var scope = window?.Cell ??
            _chartCells.FirstOrDefault(candidate => candidate.Id == target);
        if (scope is null)
        {
            ShowAlert(
                script.Name,
                "Select a chart symbol before attaching a script.",
                InfoBarSeverity.Warning);
            return;
        }
        var report = await Task.Run(() => ChartScripts.Compile(script.Source));
        if (_closingWindow) return;
        if (!report.CanAdd)
        {
            ShowAlert(script.Name, report.Summary, InfoBarSeverity.Error);
            return;
        }
        // Saved inputs override only keys the compiled script declares. For example, defaults
        // {length: 20, source: close} and saved {length: 14, old: 3} give {length: 14, source:
        // close}. Values are deep-cloned, because a JSON node can belong to only one parent.
        var inputs = report.DefaultInputs();
        foreach (var pair in script.Inputs.Where(pair => inputs.ContainsKey(pair.Key)))
            inputs[pair.Key] = pair.Value?.DeepClone();
        IndicatorManager? manager;
        if (window is not null)
        {
            if (!_chartWindows.TryGetValue(target, out var currentWindow) ||
                !ReferenceEquals(currentWindow, window))
                return;
            manager = window.Indicators;
        }
        else
        {
            if (!_chartCells.Contains(scope)) return;
            // The active cell uses the main indicator manager; other cells use their grid pane's
            // manager, which may be missing.
            manager = target == _activeChartCell
                ? _indicators
                : _gridPanes.GetValueOrDefault(target)?.Indicators;
        }
        var attached = manager is not null && await manager.AddScriptAsync(script.Source, inputs) is not null;
        if (!attached)
            ShowAlert(
                script.Name,
                "Could not attach the script to " + scope.Symbol + ".",
                InfoBarSeverity.Error);
    }

    private string ScriptTimeZonePath => Path.Combine(_stateDir, "mscript-timezone.txt");
    /// <summary>
    /// Falls back to "America/New_York" when the file is missing or reading it fails with an IO or
    /// access error. Other exceptions propagate. Stored text is trimmed.
    /// </summary>
    internal string ScriptTimeZone
    {
        get
        {
            try
            {
                return File.Exists(ScriptTimeZonePath) ? File.ReadAllText(ScriptTimeZonePath).Trim() : "America/New_York";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return "America/New_York";
            }
        }
    }

    /// <summary>
    /// `FindSystemTimeZoneById` throws for an unknown id before anything is written. The file is
    /// written before the refresh so hosts rebuilt below read the new zone. Then the primary and
    /// every secondary pane have their script hosts refreshed and streams reset, and subscriptions
    /// are rebuilt.
    /// </summary>
    internal void SaveScriptTimeZone(string name)
    {
        TimeZoneInfo.FindSystemTimeZoneById(name);
        File.WriteAllText(ScriptTimeZonePath, name);
        ResetScriptChartScopes();
        _indicators?.RefreshScriptHosts();
        foreach (var pane in ScriptPanes)
        {
            pane.ScriptStreams.Reset();
            pane.Indicators.RefreshScriptHosts();
        }
        UpdateScriptSubscriptions();
    }

    /// <summary>
    /// With no selected symbol the host gets an empty symbol. Without a quote the digits are -1.
    /// The last smoothed candle's time is passed when one exists, otherwise null.
    /// </summary>
    private JsonObject BuildScriptHost()
    {
        var symbol = State.SelectedSymbolId ?? "";
        var digits = State.ChartQuote(symbol)?.PricePrecision ?? -1;
        return ChartScripts.BuildHost(
            symbol, State.TimeframeWire, digits, State.AccountCurrency,
            DialogTheme == ElementTheme.Dark,
            _smoother.LastCandle is { } bar ? (long)bar.Time : null,
            ScriptTimeZone);
    }

    private void OnOpenMScript(object sender, RoutedEventArgs args) => OpenMScript();

    /// <summary>
    /// Keeps one script window per chart: the main chart under `Guid.Empty` and each floating
    /// window under its cell id. The theme is applied only when a window is created, and the Closed
    /// handler frees the slot for a new one.
    /// </summary>
    internal MScriptWindow OpenMScript(AppliedIndicator? instance = null, FloatingChartWindow? window = null)
    {
        var id = window?.Cell.Id ?? Guid.Empty;
        if (!_scriptWindows.TryGetValue(id, out var scriptWindow))
        {
            scriptWindow = new MScriptWindow(this, _stateDir, window);
            _scriptWindows.Add(id, scriptWindow);
            scriptWindow.Closed += (_, _) => _scriptWindows.Remove(id);
            ThemeManager.Apply(State.ThemeMode, scriptWindow);
        }
        if (instance is not null) scriptWindow.Edit(instance);
        scriptWindow.Activate();
        return scriptWindow;
    }

    /// <summary>
    /// Closes the script window tied to that floating chart, if any, and resets its script streams.
    /// </summary>
    internal void OnScriptChartClosed(FloatingChartWindow window)
    {
        if (_scriptWindows.TryGetValue(window.Cell.Id, out var scriptWindow))
            scriptWindow.Close();
        window.ScriptStreams.Reset();
    }

    internal IndicatorManager? ActiveIndicators => _indicators;
    /// <summary>
    /// Without a floating window the status comes from the primary chart's script streams.
    /// </summary>
    internal string ScriptStatus(FloatingChartWindow? window, ulong id) =>
        (window?.ScriptStreams ?? _primaryScriptStreams).Status(id);

    private void OnToggleScriptDock(object sender, RoutedEventArgs args) =>
        SetScriptDock(MenuScriptDock.IsChecked);

    /// <summary>
    /// One assignment sets both the field and the menu check, so they stay in step before the dock
    /// and panels are refreshed.
    /// </summary>
    private void SetScriptDock(bool show)
    {
        _showScriptDock = MenuScriptDock.IsChecked = show;
        RefreshScriptDock();
        SyncPanels();
    }
}
