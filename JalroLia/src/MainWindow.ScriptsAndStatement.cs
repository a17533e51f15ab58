/*
 * Runs chart scripts and the account statement view for the main window. A poll pass asks the
 * primary chart's script streams and each script pane's streams to poll, handing them callbacks
 * that rebuild bar subscriptions and raise alerts. Subscribed symbol/timeframe scopes come from
 * all streams. Incoming bars are kept per scope in _scriptBars and applied to every stream, which
 * then refreshes the script dock and open script windows. The statement half fills its pickers,
 * follows State property changes to redraw or load, and exports the rows through a native
 * formatter.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.Storage.Pickers;
using Sylerex.Desktop.V1;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using WinRT;

namespace JalroLia
{
    public sealed partial class MainWindow : Window
    {
        public JalroLia.State.TerminalState State { get; }
        /// <summary>
        /// Reads the theme actually in effect on the window content, so dialogs can match it; the
        /// cast requires Content to be a FrameworkElement.
        /// </summary>
        internal ElementTheme DialogTheme => ((FrameworkElement)Content).ActualTheme;
        /// <summary>
        /// Rebuilds the whole dock on each call; when the dock is hidden nothing is rebuilt.
        /// </summary>
        void RefreshScriptDock() {
            if (!_showScriptDock) return;
            var panel = new StackPanel { Spacing = 5, Padding = new Thickness(7), Background = Brush("MxSurfaceChip") };
            // The button row must stay the first child, because the next two lines reach it
            // through Children[0].
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 });
            ((StackPanel)panel.Children[0]).Children.Add(AlgoHubWindow.ButtonFor("MScript", () => OpenMScript()));
            ((StackPanel)panel.Children[0]).Children.Add(AlgoHubWindow.ButtonFor("Hide", () => SetScriptDock(false)));
            var scripts = new StackPanel { Spacing = 4 };
            // Only applied indicators of type "script" are listed; with no indicator host the
            // empty array yields the placeholder text below.
            foreach (var instance in _indicators?.Applied.Where(item => item.Type == "script") ?? Array.Empty<AppliedIndicator>()) {
                var label = _indicators!.Label(instance);
                // A non-null stream status is appended after a middle dot, so a label "X" becomes
                // "X · status".
                var status = _primaryScriptStreams.Status(instance.EngineId);
                if (status != null) label += " · " + status;
                scripts.Children.Add(AlgoHubWindow.ButtonFor(label, () => OpenMScript(instance)));
            }
            if (scripts.Children.Count == 0) scripts.Children.Add(AlgoHubWindow.Text("No scripts on this chart.", 11, false));
            // Caps the list at 110 pixels; longer lists scroll.
            panel.Children.Add(new ScrollViewer { Content = scripts, MaxHeight = 110 });
            ScriptDock.Content = panel;
        }
        void PollChartScripts() {
            // Distinct runs first with the same case-insensitive comparer because ToDictionary
            // throws on duplicate keys, e.g. "EURUSD" and "eurusd".
            var symbols = State.QuickTradeSymbols.Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(symbol => symbol, symbol => symbol, StringComparer.OrdinalIgnoreCase);
            // The primary chart is polled only while its pane is visible and both the chart and
            // its indicators exist; the selected symbol is captured now, so alerts are tagged with
            // the symbol selected at poll time.
            if (PrimaryChartPane.Visibility == Visibility.Visible && _chart is { } chart && _indicators is { } indicators) {
                var symbol = State.SelectedSymbolId ?? "";
                _primaryScriptStreams.Poll(chart, indicators, DispatcherQueue, symbols,
                    UpdateScriptSubscriptions,
                    alert => DeliverScriptAlert(alert, symbol));
            }
            // Panes without a host are skipped; their alerts carry the pane cell's symbol.
            foreach (var pane in ScriptPanes)
                if (pane.Host is { } host)
                    pane.ScriptStreams.Poll(host, pane.Indicators, DispatcherQueue, symbols,
                        UpdateScriptSubscriptions,
                        alert => DeliverScriptAlert(alert, pane.Cell.Symbol));
        }
        /// <summary>
        /// Distinct merges scopes that several streams share, such as two panes on the same symbol
        /// and timeframe.
        /// </summary>
        IEnumerable<(string Symbol, string Timeframe)> ScriptScopes() =>
            _primaryScriptStreams.Scopes.Concat(ScriptPanes.SelectMany(pane => pane.ScriptStreams.Scopes)).Distinct();
        void UpdateScriptSubscriptions() {
            // Ordinal sorting gives State the same scope order whatever the order of panes.
            var scopes = ScriptScopes()
                .OrderBy(scope => scope.Symbol, StringComparer.Ordinal)
                .ThenBy(scope => scope.Timeframe, StringComparer.Ordinal)
                .ToArray();
            State.SetScriptBarScopes(scopes);
            // Drops cached bars for scopes no stream needs; the keys are copied first because
            // removing while enumerating the dictionary would throw.
            foreach (var key in _scriptBars.Keys.Where(key => !scopes.Contains(key)).ToArray())
                _scriptBars.Remove(key);
            foreach (var scope in scopes) {
                // Replays known bars for each scope, preferring the script cache, then the grid
                // cache; in preview a generated series is used, and otherwise the scope waits for
                // bars to arrive.
                if (_scriptBars.TryGetValue(scope, out var cached) || _gridBars.TryGetValue(scope, out cached))
                    ApplyScriptBars(cached);
                else if (State.IsPreview)
                    ApplyScriptBars(PreviewSeries(scope.Symbol, scope.Timeframe));
            }
            RefreshScriptStatus();
        }
        void ApplyScriptBars(BarSeriesChanged bars) {
            var scope = (bars.SymbolId, bars.Timeframe);
            // Bars for scopes no script watches are ignored, so the cache holds only active
            // scopes.
            if (!ScriptScopes().Contains(scope))
                return;
            _scriptBars[scope] = bars;
            // The non-short-circuit |= makes every pane receive the bars even after one stream has
            // accepted them.
            var applied = _chart is { } chart && _primaryScriptStreams.Apply(chart, bars);
            foreach (var pane in ScriptPanes)
                if (pane.Host is { } host) applied |= pane.ScriptStreams.Apply(host, bars);
            // The dock and windows are redrawn only if some stream accepted the bars.
            if (applied) RefreshScriptStatus();
        }
        void RefreshScriptStatus() {
            RefreshScriptDock();
            foreach (var script in _scriptWindows.Values) script.RefreshOnChart();
        }
        void DeliverScriptAlert(ScriptAlert alert, string symbol) {
            // Preview never raises alerts, and an alert with both title and message empty is
            // dropped.
            if (State.IsPreview || alert.Title.Length + alert.Message.Length == 0) return;
            var title = alert.Title.Length > 0 ? alert.Title : "MScript alert";
            var item = new NotificationItem { Id = Guid.NewGuid().ToString("N"), Category = "script_alert", Title = title,
                Body = alert.Message, Symbol = symbol, CreatedAt = DateTimeOffset.UtcNow.ToString("O") };
            // Newest alerts go first; removing index 100 after the insert keeps the 100 newest,
            // e.g. a 101st alert pushes out the oldest.
            _scriptAlerts.Insert(0, item);
            if (_scriptAlerts.Count > 100) _scriptAlerts.RemoveAt(100);
            // The unread count grows only while the notifications view is not open.
            if (_notificationsView == null) _scriptUnread++;
            RefreshContentFeeds();
            ShowAlert(title, alert.Message, InfoBarSeverity.Informational);
        }
        void ResetScriptChartScopes() {
            _primaryScriptStreams.Reset();
            // Recomputes subscriptions so State and the bar cache follow the cleared primary
            // streams.
            UpdateScriptSubscriptions();
        }
        void ResetScriptAccount() {
            ResetScriptChartScopes();
            // Clears the bars still cached for pane scopes, which the subscription update keeps.
            _scriptBars.Clear();
            // Iterates a snapshot, so the loop is unaffected if closing changes the dictionary.
            foreach (var script in _scriptWindows.Values.ToArray()) script.Close();
            _scriptAlerts.Clear(); _scriptUnread = 0;
            _indicators?.RefreshScriptHosts();
            RefreshContentFeeds();
        }
        void CloseScripts() {
            // Polling stops before any window closes.
            _scriptPoll?.Stop();
            foreach (var script in _scriptWindows.Values.ToArray()) script.Close();
            // Preview leaves the saved ledger untouched.
            if (State.IsPreview) return;
            try {
                // A null ledger from the native engine writes nothing; only I/O and access errors
                // are caught and logged, other exceptions propagate.
                var ledger = ChartScripts.ReadString(ChartEngineInterop.mfx_script_ledger());
                if (ledger != null) File.WriteAllText(Path.Combine(_stateDir, "mscript-ledger.json"), ledger);
            } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { RunLog.Line("MScript ledger could not be saved"); }
        }
        void InitializeStatement() {
            // Each choice stores its enum value in Tag, which the selection handlers read, so
            // labels can change freely.
            AddChoice(StatementPeriodPicker, "Broker default", JalroLia.State.StatementPeriod.BrokerDefault);
            AddChoice(StatementPeriodPicker, "Today", JalroLia.State.StatementPeriod.Today);
            AddChoice(StatementPeriodPicker, "Last 7 days", JalroLia.State.StatementPeriod.Last7Days);
            AddChoice(StatementPeriodPicker, "Last 30 days", JalroLia.State.StatementPeriod.Last30Days);
            AddChoice(StatementPeriodPicker, "This month", JalroLia.State.StatementPeriod.ThisMonth);
            AddChoice(StatementPeriodPicker, "Last month", JalroLia.State.StatementPeriod.LastMonth);
            AddChoice(StatementFilterPicker, "All entries", JalroLia.State.StatementEntryFilter.All);
            AddChoice(StatementFilterPicker, "Trades", JalroLia.State.StatementEntryFilter.Trades);
            AddChoice(StatementFilterPicker, "Deposits & withdrawals", JalroLia.State.StatementEntryFilter.Funding);
            AddChoice(StatementFilterPicker, "Credit & bonus", JalroLia.State.StatementEntryFilter.CreditAndBonus);
            AddChoice(StatementFilterPicker, "Financial", JalroLia.State.StatementEntryFilter.Financial);
            // Both pickers start on their first choice: Broker default and All entries.
            StatementPeriodPicker.SelectedIndex = StatementFilterPicker.SelectedIndex = 0;
            // Row changes redraw the table; a session status change also redraws and, while the
            // account pane is visible, starts a load.
            State.PropertyChanged += (_, args) => {
                if (args.PropertyName == nameof(State.StatementRows)) RefreshStatement();
                if (args.PropertyName == nameof(State.SessionStatus)) {
                    RefreshStatement();
                    if (AccountPane.Visibility == Visibility.Visible) EnsureStatementLoaded();
                }
            };
            RefreshStatement();
        }
        static void AddChoice(ComboBox picker, string label, object value) {
            picker.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        void EnsureStatementLoaded() {
            // Loads only when nothing is loaded and no failure is recorded, so a failed load is
            // not retried automatically; the Reload button calls LoadStatement directly.
            if (!State.StatementLoaded && State.StatementFailure.Length == 0) State.LoadStatement();
        }
        void RefreshStatement() {
            // The display-row count drives the export button and the status text below.
            var rows = State.StatementRows.Select(JalroLia.State.StatementDisplayRow.From).ToList();
            StatementRowsView.ItemsSource = rows;
            // Period and reload need a live trading connection outside preview; export needs only
            // rows, and More shows only when a next-page cursor exists.
            var connected = State.IsConnectedForTrading && !State.IsPreview;
            StatementPeriodPicker.IsEnabled = connected;
            StatementReload.IsEnabled = connected && !State.StatementLoading;
            StatementExport.IsEnabled = rows.Count > 0;
            StatementMore.Visibility = State.StatementNextCursor.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            StatementMore.IsEnabled = connected && !State.StatementLoading;
            StatementProgress.IsActive = State.StatementLoading;
            // Status precedence is failure, then loading, then the entry count, then loaded but
            // empty, then not loaded.
            StatementStatus.Text = State.StatementFailure.Length > 0
                ? State.StatementFailure
                : State.StatementLoading ? "Loading statement…"
                : rows.Count > 0 ? $"{rows.Count} entries"
                : State.StatementLoaded ? "No matching statement entries." : "No statement loaded.";
        }
        void OnStatementPeriodChanged(object sender, SelectionChangedEventArgs args) {
            // The type pattern ignores a null selection or an item without a period tag.
            if ((StatementPeriodPicker.SelectedItem as ComboBoxItem)?.Tag is JalroLia.State.StatementPeriod period)
                State.SetStatementPeriod(period);
        }
        void OnStatementFilterChanged(object sender, SelectionChangedEventArgs args) {
            if ((StatementFilterPicker.SelectedItem as ComboBoxItem)?.Tag is JalroLia.State.StatementEntryFilter filter)
                State.SetStatementFilter(filter);
        }
        void OnReloadStatement(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => State.LoadStatement();
        void OnLoadMoreStatement(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => State.LoadMoreStatement();
        async void OnExportStatement(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) {
            var picker = new FileSavePicker(AppWindow.Id);
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            // The suggested name uses local time in yyyy-MM-dd HHmm form.
            picker.SuggestedFileName = $"Statement {DateTime.Now:yyyy-MM-dd HHmm}";
            picker.FileTypeChoices.Add("CSV", new System.Collections.Generic.List<string> { ".csv" });
            picker.FileTypeChoices.Add("PDF", new System.Collections.Generic.List<string> { ".pdf" });
            var file = await picker.PickSaveFileAsync();
            if (file == null) return;
            try {
                var ledgerRows = State.StatementRows.Select(row => row.Ledger).ToList();
                // The native statement is built from each row's Ledger, with RowCount equal to the
                // array length.
                Sylerex.Interop.mfx_statement_v1 statement = new() { Version = Sylerex.Interop.MFX_ABI_VERSION, Rows = ledgerRows.ToArray(), RowCount = (ulong)ledgerRows.Count };
                // Format flag 1 is passed for a .pdf extension, compared case-insensitively, and 0
                // otherwise for CSV.
                var text = ChartScripts.ReadString(JalroLiaInterop.mfx_statement_document(statement, Path.GetExtension(file.Path).ToLowerInvariant() == ".pdf" ? (byte)1 : (byte)0));
                // A null result from the native formatter is turned into an exception.
                if (text == null) throw new InvalidOperationException("the native statement formatter failed");
                File.WriteAllText(file.Path, text);
                // The reported count enumerates State.StatementRows again.
                ShowAlert("Statement", $"Saved {State.StatementRows.Count()} entries.", InfoBarSeverity.Success);
            } catch (Exception error) when (IsLocalIo(error)) { ShowAlert("Statement", $"Could not save: {error.Message}", InfoBarSeverity.Error); }
        }
        /// <summary>The errors a local file write can meet: I/O and access.</summary>
        static bool IsLocalIo(Exception error) => error is IOException || error is UnauthorizedAccessException;
    }
}
