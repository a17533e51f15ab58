/*
 * Holds the helpers behind the main window's dialogs, menus and windows. Each nested class keeps
 * the controls and owner references it needs and exposes handlers for the window's events. The
 * bulk close flow compares its stored generation with the state's ChartSessionGeneration before
 * counting or submitting. It then turns the dialog into status lines keyed by position id, which
 * trade outcomes rewrite. The preset dialog writes its JSON file before replacing its in-memory
 * list, and chart menu actions check that the menu is still current and activate its symbol before
 * acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using JalroLia.State;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using MUC = Microsoft.UI.Colors;
using MUT = Microsoft.UI.Text;
using WinRT.Interop;

namespace JalroLia
{
    public sealed partial class MainWindow : Window
    {
        private sealed partial class ClosePositionsDialog
        {
            public MainWindow owner;
            public ulong generation;
            public Microsoft.UI.Xaml.Controls.ComboBox filter;
            public Microsoft.UI.Xaml.Controls.ContentDialog dialog;
            public TextBlock summary;
            public StackPanel outcomes;
            public bool started;
            public Dictionary<string, (string, TextBlock)> submitted = new();

	        /// <summary>
	        /// SelectedIndex is -1 when nothing is chosen, and Math.Max maps that to the first
	        /// filter value (0), so a filter is always passed on.
	        /// </summary>
	        internal JalroLia.State.PositionCloseFilter SelectedFilter() => (PositionCloseFilter)Math.Max(0, filter.SelectedIndex);

	        internal void RefreshSummary()
            {
                // Once a batch has been submitted the summary holds the "Submitted…" text and must
                // not be overwritten by later state changes.
                if (started) {
                    return;
                }
                // If the chart session has moved on since this dialog's generation was stored, the
                // count is forced to 0. That shows the "no matching positions" text and disables
                // the primary button instead of offering positions from another session.
                var matches = generation == owner.State.ChartSessionGeneration ? owner.State.PositionsToClose(SelectedFilter()).Count() : 0;
                summary.Text = matches == 0 ? "No matching positions are available to close." : $"Submit a full close for {matches} matching {(matches == 1 ? "position" : "positions")}?";
                dialog.IsPrimaryButtonEnabled = matches > 0;
            }

	        internal void OnStateChanged(object? eventSender, System.ComponentModel.PropertyChangedEventArgs change)
            {
                // A new/restored chart or symbol session cannot share this close
                // confirmation.
                if (change.PropertyName == "ChartSessionGeneration") {
                    // Closing the dialog here also stops OnSubmit from acting for the old session.
                    dialog.Hide();
                } else if (change.PropertyName is "Positions" or "SessionStatus") {
                    RefreshSummary();
                }
            }

	        internal void OnTradeOutcome(string id, JalroLia.State.TradeOutcomeDisplay result)
            {
                // Outcomes for ids not submitted from this dialog are ignored. For a submitted id,
                // the stored "symbol direction volume" prefix is kept and only the status after
                // the dot is replaced, with a reconciliation notice when the result is null.
                if (submitted.TryGetValue(id, out var line)) {
                    line.Item2.Text = line.Item1 + " · " + (result?.Copy ?? "Order status is being checked against the broker — do not resubmit. The positions and pending lists will update when reconciliation completes.");
                }
            }

	        internal void OnFilterChanged(object? sender, SelectionChangedEventArgs args) => RefreshSummary();

	        internal void OnSubmit(Microsoft.UI.Xaml.Controls.ContentDialog sender, ContentDialogButtonClickEventArgs click)
            {
                // Cancel keeps the dialog open after the primary click so the per-position status
                // lines stay visible, and the close button becomes "Done" to dismiss it.
                click.Cancel = true;
                // Guards against a second submission and against submitting after the session
                // generation changed.
                if (started || generation != owner.State.ChartSessionGeneration) {
                    return;
                }
                var batch = owner.State.ClosePositions(SelectedFilter());
                // An empty batch means nothing matched by the time of the click, so the summary is
                // recomputed and nothing is marked as started.
                if (batch.Count == 0) {
                    RefreshSummary();
                    return;
                }

                started = true;
                // The filter and primary button are disabled so the same dialog can never submit a
                // second batch.
                filter.IsEnabled = dialog.IsPrimaryButtonEnabled = false;
                dialog.CloseButtonText = "Done";
                summary.Text = $"Submitted {batch.Count} close {(batch.Count == 1 ? "request" : "requests")}.";
                foreach (var position in batch) {
                    var text = $"{position.Symbol} {position.Direction} {position.Volume}";
                    var status = new TextBlock { Text = text + " · Awaiting broker response", TextWrapping = TextWrapping.Wrap, FontSize = 11 };
                    // Keyed by PositionId so OnTradeOutcome can find the line; a repeated id
                    // overwrites the earlier entry.
                    submitted[position.PositionId] = (text, status);
                    outcomes.Children.Add(status);
                }
            }
        }

        private sealed class DrawingListDialog
        {
            public Microsoft.UI.Xaml.Controls.ListView list;
            public ChartDrawingOverlay overlay;
            public Microsoft.UI.Xaml.Controls.TextBlock empty;
            public Microsoft.UI.Xaml.Controls.ContentDialog dialog;
            public int precision;

	        internal void Refresh()
            {
                // Each item carries the drawing Id in Tag for OnDelete and is labelled with its
                // tool and the price of its first anchor.
                list.ItemsSource = overlay.Drawings.Select(drawing => new ListViewItem { Tag = drawing.Id, Content = DrawingLabel(drawing.Tool) + " · " + ChartSeriesMapping.FormatPrice(drawing.Anchors[0].Price, precision) }).ToArray();
                empty.Visibility = overlay.Drawings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Rebuilding ItemsSource drops the selection, so delete stays off until the user
                // picks an item again.
                dialog.IsPrimaryButtonEnabled = false;
            }

	        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs args) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is ListViewItem;

	        internal void OnDelete(Microsoft.UI.Xaml.Controls.ContentDialog sender, ContentDialogButtonClickEventArgs args)
            {
                // Cancel keeps the dialog open, so several drawings can be deleted in one visit,
                // with the list refreshed after each.
                args.Cancel = true;
                if (list.SelectedItem is ListViewItem item && item.Tag is Guid id) {
                    overlay.DeleteDrawing(id);
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Edits a list of named presets persisted as JSON at path. The dialog calls capture to
        /// build a preset from a name and apply to load one; the primary button applies, the
        /// secondary saves and the remove button deletes.
        /// </summary>
        private sealed class PresetDialog<T> where T : class
        {
            public Microsoft.UI.Xaml.Controls.ListView list;
            public List<T> presets;
            public Func<T, string> name;
            public string path;
            public TextBlock status;
            public Microsoft.UI.Xaml.Controls.ContentDialog dialog;
            public Button remove;
            public TextBox newName;
            public Func<string, T> capture;
            public Action<T> apply;

	        internal void Refresh(T? selected = null)
            {
                list.ItemsSource = presets.Select(preset => new ListViewItem { Content = name(preset), Tag = preset }).ToArray();
                // IndexOf returns -1 when selected is not in the list, which also leaves nothing
                // selected.
                list.SelectedIndex = selected is null ? -1 : presets.IndexOf(selected);
            }

	        internal bool TrySave(List<T> updated)
            {
                try {
                    // The file is written before presets is replaced, so a failed write leaves
                    // both the file and the in-memory list as they were. Only IO and access errors
                    // are caught; any other exception propagates.
                    System.IO.File.WriteAllText(path, JsonSerializer.Serialize(updated));
                    presets = updated;
                    status.Text = "";
                    return true;
                } catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException) {
                    status.Text = "Could not save the layouts.";
                    return false;
                }
            }

	        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
            {
                var selected = (list.SelectedItem as ListViewItem)?.Tag as T;
                // Apply and remove are enabled together only while a preset is selected. Its name
                // is copied into the name box so saving again under that name overwrites it.
                dialog.IsPrimaryButtonEnabled = remove.IsEnabled = selected is not null;
                if (selected is not null)
                    newName.Text = name(selected);
            }

	        /// <summary>
	        /// Save needs a non-blank name; OnSave still trims and rechecks it.
	        /// </summary>
	        internal void OnNameChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs args) => dialog.IsSecondaryButtonEnabled = !string.IsNullOrWhiteSpace(newName.Text);

	        internal void OnRemove(object sender, RoutedEventArgs args)
            {
                // Removal is by reference, so only the selected instance is dropped even if
                // another preset has equal contents; the list is redrawn only when the save
                // succeeded.
                if (list.SelectedItem is ListViewItem { Tag: T selected }
                    && TrySave(presets.Where(preset => !ReferenceEquals(preset, selected)).ToList()))
                    Refresh();
            }

	        internal void OnSave(Microsoft.UI.Xaml.Controls.ContentDialog sender, ContentDialogButtonClickEventArgs args)
            {
                // Cancel keeps the dialog open after saving so the new preset can be seen selected
                // or applied.
                args.Cancel = true;
                var label = newName.Text.Trim();
                if (label.Length == 0) {
                    return;
                }
                var saved = capture(label);
                // Works on a copy so presets stays unchanged unless TrySave succeeds.
                var updated = presets.ToList();
                // Names match case-insensitively: saving "Daily" when "daily" exists replaces that
                // entry in place rather than adding a second one.
                var index = updated.FindIndex(preset => string.Equals(name(preset), label, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) {
                    updated[index] = saved;
                }
                else {
                    updated.Add(saved);
                }
                if (TrySave(updated)) {
                    Refresh(saved);
                }
            }

	        internal void OnApply(Microsoft.UI.Xaml.Controls.ContentDialog sender, ContentDialogButtonClickEventArgs args)
            {
                // Applying closes the dialog only when a preset is selected and apply does not
                // throw one of the listed errors; otherwise it stays open, with a status message
                // for the failure case.
                if (list.SelectedItem is not ListViewItem { Tag: T selected }) {
                    args.Cancel = true;
                    return;
                }
                try {
                    apply(selected);
                } catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException or System.IO.IOException or UnauthorizedAccessException) {
                    args.Cancel = true;
                    status.Text = "Could not apply the saved layout.";
                }
            }
        }

        private sealed class CredentialWindowState
        {
            public List<Microsoft.UI.Xaml.Controls.TextBox> fields;
            public Microsoft.UI.Xaml.Controls.StackPanel panel;
            public ClassicWindowChrome chrome;
            public MainWindow owner;

	        internal void AddField(string label, string value)
            {
                // Empty values get no row, so only credentials that have text are shown.
                if (value.Length == 0) {
                    return;
                }
                var field = ClassicUi.Input(value);
                field.IsReadOnly = true;
                field.TextWrapping = TextWrapping.Wrap;
                // A monospaced font keeps similar-looking characters in the credential
                // distinguishable.
                field.FontFamily = new FontFamily("Cascadia Mono, Consolas");
                fields.Add(field);
                panel.Children.Add(ClassicUi.FieldRow(label, field, 96, ClassicUi.ToolButton("copy", "Copy", () => {
                    var package = new DataPackage();
                    package.SetText(field.Text);
                    // IsAllowedInHistory and IsRoamable are both false, so the copied value is
                    // kept out of clipboard history and is not synced to other devices.
                    Clipboard.SetContentWithOptions(package, new ClipboardContentOptions { IsAllowedInHistory = false, IsRoamable = false });
                    chrome.SetStatus(label + " copied. It is kept out of clipboard history.", "MxDemoGreen");
                }, "Copy " + label)));
            }

	        internal void OnClosed(object sender, WindowEventArgs args)
            {
                // Every shown field is emptied when the window closes.
                foreach (var field in fields) {
                    field.Text = string.Empty;
                }
                // The owner's reference is cleared before ShowNextAlgoCredential is called, so
                // that call runs with no credential window recorded.
                owner._credentialWindow = null;
                owner.ShowNextAlgoCredential();
            }
        }

        private sealed class WindowHitTest
        {
            public IntPtr hit;
            public Point point;

	        /// <summary>
	        /// Matches a floating chart window by comparing its native window handle with hit.
	        /// </summary>
	        internal bool IsHitWindow(FloatingChartWindow w) => WindowNative.GetWindowHandle(w) == hit;

	        /// <summary>
	        /// Hidden or unloaded elements never match. Otherwise the element's own bounds are
	        /// transformed into root coordinates and tested against point.
	        /// </summary>
	        internal bool ContainsPoint(FrameworkElement element) => element.Visibility == Visibility.Visible && element.IsLoaded && element.TransformToVisual(null).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight)).Contains(point);
        }

        private sealed class ChartContextMenu
        {
            public string target;
            public MainWindow owner;
            public SecondaryChartPane pane;
            public IndicatorManager manager;
            public FrameworkElement anchor;
            public ulong session;
            public ChartGridCell cell;
            public ulong view;
            public string symbol;
            public string level;

	        /// <summary>
	        /// Returns (type, menu label, icon). For example, "Buy Limit" with target "1.2345"
	        /// gives "Buy Limit at 1.2345…" and "arrow-up"; the case-sensitive "Buy" prefix test
	        /// sends every other type to "arrow-down".
	        /// </summary>
	        internal (string, string, string) PendingAction(string type) => (type, type + " at " + target + "…", type.StartsWith("Buy", StringComparison.Ordinal) ? "arrow-up" : "arrow-down");

	        internal void OpenMarketOrder() => OpenOrder(owner.MarketOrderTab);

	        internal void OpenPendingOrder() => OpenOrder(owner.PendingOrderTab);

	        internal void ToggleQuickTrade() => owner.State.SetQuickTradeVisible(!owner.State.ShowsQuickTrade);

	        internal void AddQuickTrade()
            {
                if (ActivateSymbol()) {
                    owner.OnAddQuickTrade(owner, new RoutedEventArgs());
                }
            }

	        internal void SetPointerMode()
            {
                // With no pane, or a pane registered in the main grid, the main window's pointer
                // mode is used; any other pane switches its own.
                if (pane is null || owner._gridPanes.ContainsKey(pane.Cell.Id)) {
                    owner.SetPointerMode();
                    return;
                }
                pane.SetPointerMode();
            }

	        internal void ToggleCrosshair()
            {
                if (pane is null) {
                    owner.SelectDrawingTool(ChartDrawingTool.Crosshair);
                    return;
                }
                pane.ToggleCrosshair();
            }

	        internal void SelectTool(ChartDrawingTool tool)
            {
                // A pane registered as a chart window takes the tool itself after leaving its
                // current mode. Otherwise the menu's symbol must first become active in the main
                // window, and the tool goes there only if activation succeeded.
                if (pane is not null && owner._chartWindows.ContainsKey(pane.Cell.Id)) {
                    pane.SetPointerMode();
                    pane.SetDrawingTool(tool);
                }
                else if (ActivateSymbol()) {
                    owner.SelectDrawingTool(tool);
                }
            }

	        internal void OpenIndicators()
            {
                if (ActivateSymbol()) {
                    owner.SetIndicatorLibrary(true);
                }
            }

	        internal void OpenTemplates()
            {
                if (ActivateSymbol()) {
                    owner.OnChartTemplates(owner, new RoutedEventArgs());
                }
            }

	        internal void ToggleGrid()
            {
                // The toggle is set to the inverse of the current state before its handler is
                // called directly, so the handler sees the new checked value.
                owner.GridToggle.IsChecked = !owner.State.ChartShowsGrid;
                owner.OnGridToggle(owner.GridToggle, new RoutedEventArgs());
            }

	        internal void ToggleVolume()
            {
                owner.VolumeToggle.IsChecked = !owner.State.ChartShowsVolume;
                owner.OnVolumeToggle(owner.VolumeToggle, new RoutedEventArgs());
            }

	        /// <summary>
	        /// A menu is stale when the window is closing, its anchor has left the visual tree
	        /// (XamlRoot is null) or the session generation changed. A cell menu also needs its
	        /// pane to still be the one registered for that cell id; a menu without a cell needs
	        /// the chart view generation to be unchanged.
	        /// </summary>
	        internal bool IsCurrent()
            {
                if (owner._closingWindow || anchor.XamlRoot is null || session != owner.State.ChartSessionGeneration) {
                    return false;
                }
                if (cell is not null) {
                    return owner._gridPanes.GetValueOrDefault(cell.Id) == pane
                        || owner._chartWindows.GetValueOrDefault(cell.Id)?.Pane == pane;
                }
                return view == owner._chartViewGeneration;
            }

	        /// <summary>
	        /// Returns true only when, after activating the cell or opening the symbol, the
	        /// selected symbol really is the menu's symbol; stale menus and menus without a symbol
	        /// do nothing.
	        /// </summary>
	        internal bool ActivateSymbol()
            {
                if (!IsCurrent() || symbol is null) {
                    return false;
                }
                if (cell is not null && owner._gridPanes.ContainsKey(cell.Id)) {
                    owner.ActivateChartCell(cell);
                }
                else if (owner.State.SelectedSymbolId != symbol) {
                    owner.OpenChartSymbol(symbol, replaceActive: true);
                }
                owner.Activate();
                return owner.State.SelectedSymbolId == symbol;
            }

	        internal void OpenOrder(SelectorBarItem tab)
            {
                // The connection is checked first, and the short-circuit means a disconnected
                // session never switches the chart's symbol.
                if (!owner.State.IsConnectedForTrading || !ActivateSymbol()) {
                    return;
                }
                owner.ShowNewOrderPopup(tab == owner.PendingOrderTab);
            }

	        internal MenuFlyoutItem PendingMenuItem((string, string, string) action)
            {
                // The entry captures this menu and the action tuple so the click handler can
                // re-check the menu and trading state when it runs.
                var entry = new PendingDraftMenuEntry { menu = this, action = action };
                return ChartMenu.Action(entry.action.Item2, entry.action.Item3, entry.ShowDraft, true);
            }
        }

        private sealed class IndicatorMenuEntry
        {
            public AppliedIndicator instance;
            public ChartContextMenu menu;

	        internal void RemoveIndicator()
            {
                // An indicator is removed only while the menu is still current, so a stale menu
                // cannot remove it from a pane that has changed.
                if (menu.IsCurrent()) {
                    menu.manager.Remove(instance.LocalId);
                }
            }
        }

        private sealed class ChartTypeMenuEntry
        {
            public int type;
            public ChartContextMenu menu;

            internal void SelectChartType() => menu.owner.ChartTypePicker.SelectedIndex = type;
        }

        private sealed class PendingDraftMenuEntry
        {
            public (string, string, string) action;
            public ChartContextMenu menu;

	        internal void ShowDraft()
            {
                // Same checks as OpenOrder: trading connection first, then symbol activation;
                // level is passed through as the menu stored it.
                if (menu.owner.State.IsConnectedForTrading && menu.ActivateSymbol()) {
                    menu.owner.ShowChartPendingDraft(action.Item1, menu.level);
                }
            }
        }

        private sealed class SymbolPickerDialog
        {
            public Microsoft.UI.Xaml.Controls.ContentDialog dialog;
            public Microsoft.UI.Xaml.Controls.ListView picker;
            public string[] ordered;
            public Microsoft.UI.Xaml.Controls.TextBox search;

	        /// <summary>
	        /// Confirm is enabled only while a symbol id string is selected.
	        /// </summary>
	        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs args) => dialog.IsPrimaryButtonEnabled = picker.SelectedItem is string;

	        /// <summary>
	        /// The search text is trimmed and matched case-insensitively as a substring of each id,
	        /// keeping the order of ordered.
	        /// </summary>
	        internal void OnSearchChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs args) => picker.ItemsSource = ordered.Where(id => id.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private sealed class ChartColorsDialog
        {
            /// <summary>
            /// Set while Refresh copies values into the controls, so the change handlers do not
            /// write those same values back and reapply colours.
            /// </summary>
            public bool refreshing;
            public Microsoft.UI.Xaml.Controls.ComboBox fieldPicker;
            public MainWindow owner;
            public bool dark;
            public Microsoft.UI.Xaml.Controls.ColorPicker color;
            public Microsoft.UI.Xaml.Controls.ComboBox style;
            public Microsoft.UI.Xaml.Controls.ComboBox priceLine;

	        internal void Refresh()
            {
                refreshing = true;
                // A missing field selection (-1) falls back to the first field.
                var field = ChartColors.Fields[Math.Max(0, fieldPicker.SelectedIndex)];
                var value = owner._chartColors.Value(field, dark);
                // The stored uint is ARGB packed high to low: 0xFF102030 gives A=0xFF, R=0x10,
                // G=0x20, B=0x30.
                color.Color = Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
                style.SelectedIndex = owner._chartColors.GridStyle;
                priceLine.SelectedIndex = owner._chartColors.PriceLineMode;
                refreshing = false;
            }

	        internal void OnFieldChanged(object sender, SelectionChangedEventArgs args) => Refresh();

	        internal void OnGridStyleChanged(object sender, SelectionChangedEventArgs args)
            {
                if (!refreshing && style.SelectedIndex >= 0) {
                    owner._chartColors.GridStyle = style.SelectedIndex;
                    // dark picks which palette is edited, but colours are reapplied using the
                    // owner's current DialogTheme.
                    owner.ApplyChartColors(owner.DialogTheme == ElementTheme.Dark);
                }
            }

	        internal void OnColorChanged(Microsoft.UI.Xaml.Controls.ColorPicker sender, ColorChangedEventArgs args)
            {
                if (!refreshing && fieldPicker.SelectedIndex >= 0) {
                    var color = args.NewColor;
                    // Packs the picked colour back into the same ARGB layout Refresh unpacks.
                    uint value = (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B;
                    owner._chartColors.SetColor(ChartColors.Fields[fieldPicker.SelectedIndex], dark, value);
                    owner.ApplyChartColors(owner.DialogTheme == ElementTheme.Dark);
                }
            }

	        internal void OnPriceLineChanged(object sender, SelectionChangedEventArgs args)
            {
                if (!refreshing && priceLine.SelectedIndex >= 0) {
                    owner._chartColors.PriceLineMode = priceLine.SelectedIndex;
                    owner.ApplyChartColors(owner.DialogTheme == ElementTheme.Dark);
                }
            }

	        internal void OnReset(object sender, RoutedEventArgs args)
            {
                // Refresh runs after the reset so the controls show the new values; its refreshing
                // flag keeps the handlers from firing back.
                owner._chartColors.Reset();
                Refresh();
                owner.ApplyChartColors(owner.DialogTheme == ElementTheme.Dark);
            }

	        internal void OnClassicColors(object sender, RoutedEventArgs args)
            {
                owner._chartColors.ApplyClassicGreenRed();
                Refresh();
                owner.ApplyChartColors(owner.DialogTheme == ElementTheme.Dark);
            }

	        internal void OnResetButton(Microsoft.UI.Xaml.Controls.ContentDialog sender, ContentDialogButtonClickEventArgs args)
            {
                // Cancel keeps the dialog open so the reset colours can be seen and edited
                // further.
                args.Cancel = true;
                owner._chartColors.Reset();
                Refresh();
                owner.ApplyChartColors(owner.DialogTheme == ElementTheme.Dark);
            }

	        internal void OnClosed(Microsoft.UI.Xaml.Controls.ContentDialog sender, ContentDialogClosedEventArgs args)
            {
                try {
                    // Colours are saved once, on close. If that fails, the edited values stay
                    // applied in memory and a warning is shown.
                    owner._chartColors.Save();
                } catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException) {
                    owner.ShowAlert("Chart colors", "Could not save chart colors. The current chart will keep them until it closes.", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                }
            }
        }

        private sealed class PositionRowActions
        {
            public MainWindow owner;
            public PositionRow row;

	        internal void OpenMarketTicket() => owner.OpenMarketTicketForSymbol(row.Symbol);

	        internal async void OnClose(object sender, RoutedEventArgs args)
            {
                // Nothing opens if the row is no longer among the current positions or the owner
                // refuses another dialog for this position id.
                if (!owner.State.Positions.Contains(row) || !owner.CanOpenRowDialog(row.PositionId)) {
                    return;
                }
                await TradeDialogs.BuildClose(owner, row).ShowAsync();
            }
        }

        private sealed partial class ChartCellDropTarget
        {
            public Func<Guid> cell;
            public MainWindow owner;
        }
    }
}
