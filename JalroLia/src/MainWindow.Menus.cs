/*
 * Runs the main window's menu commands and its teardown on close. The accounts menu is cleared and
 * rebuilt from the remembered accounts. Each account gets a switch entry, followed by an add
 * entry, and non-current accounts also appear in a forget submenu. Other handlers pass straight
 * through to session state, the tab selector or the about handler. On close, the window marks
 * itself as closing and then releases overlays, child windows, panes and the chart before shutting
 * down state, flushing the log last.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WinRT;
using Windows.Graphics.DirectX;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using JalroLia.State;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    // Menus rebuild on every open so dynamic account entries always reflect current state.
    private void OnAccountsMenuOpening(object sender, object e)
    {
        // Without this clear, every opening would append another copy of each entry.
        AccountsMenu.Items.Clear();

        var forgetMenu = new MenuFlyoutSubItem { Text = "Forget Saved Account" };

        foreach (var account in State.RememberedAccounts)
        {
            var label = $"{account.BrokerName} · {account.AccountNumber}";
            // The current account stays listed but disabled, and it is kept out of the forget
            // submenu.
            var isCurrent = State.IsCurrentAccount(account);
            var switchItem = new MenuFlyoutItem
            {
                Text = label,
                IsEnabled = !isCurrent
            };
            switchItem.Click += (_, _) => State.SwitchAccount(account);
            AccountsMenu.Items.Add(switchItem);

            if (!isCurrent)
            {
                var forgetItem = new MenuFlyoutItem { Text = label };
                forgetItem.Click += (_, _) => State.ForgetAccount(account);
                forgetMenu.Items.Add(forgetItem);
            }
        }

        // The separator needs at least one account entry above it; with none, the menu starts at
        // "Add Account…".
        if (AccountsMenu.Items.Count > 0)
            AccountsMenu.Items.Add(new MenuFlyoutSeparator());

        var addItem = new MenuFlyoutItem { Text = "Add Account…" };
        addItem.Click += OnMenuSignIn;
        AccountsMenu.Items.Add(addItem);

        // A lone remembered account that is also current leaves this submenu empty, so it is
        // omitted.
        if (forgetMenu.Items.Count > 0)
            AccountsMenu.Items.Add(forgetMenu);
    }

    private void OnMenuDisconnect(object sender, RoutedEventArgs e)
    {
        State.DisconnectSession();
    }

    private void OnMenuSignOut(object sender, RoutedEventArgs e)
    {
        State.Logout();
    }

    private void OnMenuExit(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnMenuViewTab(object sender, RoutedEventArgs e)
    {
        // A missing item or a non-string tag falls back to "Positions".
        SelectBottomTab((sender as MenuFlyoutItem)?.Tag as string ?? "Positions");
    }

    private void OnMenuAbout(object sender, RoutedEventArgs e)
    {
        About_Click(sender, e);
    }

    public Task ShowSignInDialogAsync()
        => ShowSignInDialogAsync(null);

    private void OnClosed(object sender, WindowEventArgs args)
    {
        _closingWindow = true;
        ClearAlerts();
        CloseHistoricalWindows();
        CloseChartWindows();
        // A failure here is only logged, so the rest of the teardown still runs.
        try { _panelNative?.SetSwapChain(IntPtr.Zero); }
        catch (Exception ex) { RunLog.Line("SetSwapChain(null) threw: " + ex.Message); }
        _signals?.Dispose();
        _drawingOverlay?.Dispose();
        _tradeOverlay?.Dispose();
        _algoPoll?.Stop();
        CloseAlgoWindows();
        _basketWindow?.Close();
        CloseScripts();
        // The keys are copied first, so the dictionary is not enumerated while panes are being
        // removed.
        foreach (var id in _gridPanes.Keys.ToArray()) RemoveSecondaryPane(id);
        _chart?.Dispose();
        State.Shutdown();
        _commander?.Dispose();
        RunLog.Line("window closed; chart host + core disposed");
        RunLog.Flush();
    }

    internal ChartHost ChartHostForTests => _chart!;
    internal ChartTradingOverlay TradeOverlayForTests => _tradeOverlay!;
    /// <summary>
    /// For example, a panel 800 wide with a 60-wide price axis gives 740; the result is clamped at
    /// zero.
    /// </summary>
    internal double ChartPlotWidthForTests => Math.Max(0, ChartPanel.ActualWidth - ChartCrosshairOverlay.PriceAxisWidth);
    internal ChartDrawingOverlay WorkspaceDrawings => _drawingOverlay!;
    internal IndicatorManager IndicatorsForTests => _indicators!;
    internal ContentDialog? OpenSignInDialog => _signInDialog;

    internal void SetTicketModeForSnapshot(bool pending)
    {
        TicketMode.SelectedItem = pending ? PendingOrderTab : MarketOrderTab;
    }
}
