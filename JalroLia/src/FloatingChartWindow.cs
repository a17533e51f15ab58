/*
 * Shows one chart cell in its own top-level window, with a SecondaryChartPane filling the lower
 * grid row and a toolbar above it for indicators, drawing tools, crosshair, docking, full screen
 * and closing. The drawing palette is a single element that SetChartFullScreen moves between the
 * toolbar and a floating tool panel, and that method also swaps which of the two panels is
 * visible. Keyboard accelerators on the root grid handle F11, Escape and Delete. When the window
 * closes, it saves the pane's viewport in ClosingViewport, notifies the terminal and then disposes
 * the pane.
 */
using Windows.System;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using JalroLia.State;

namespace JalroLia;

internal sealed class FloatingChartWindow : Window
{
    /// <summary>
    /// Toolbar for window mode; the title is at index 0 and the drawing palette sits at index 1
    /// while the window is not full screen.
    /// </summary>
    private readonly StackPanel _bar;
    /// <summary>
    /// Holds the drawing strip and the Indicators button, and is a child of either _bar or
    /// _fullScreenTools, never both.
    /// </summary>
    private readonly StackPanel _drawingPalette;

    /// <summary>
    /// Overlay panel for full-screen mode, placed at the top right of the chart row and collapsed
    /// until full screen is entered.
    /// </summary>
    private readonly StackPanel _fullScreenTools;

    internal SecondaryChartPane Pane { get; }
    internal ChartGridCell Cell { get => Pane.Cell; }

    /// <summary>
    /// When the cell's timeframe has no entry in MainWindow.Timeframes, FirstOrDefault returns a
    /// default tuple whose Item1 is null, so the raw timeframe value is shown after the symbol
    /// instead.
    /// </summary>
    internal string ChartLabel => Cell.Symbol + " · " + (MainWindow.Timeframes.FirstOrDefault(item => item.Item2 == Cell.Timeframe).Item1 ?? Cell.Timeframe);

    internal bool DockOnClose { get; set; }
    /// <summary>
    /// Null until the Closed handler runs; it then holds the pane's viewport, captured before the
    /// pane is disposed.
    /// </summary>
    internal ChartViewport? ClosingViewport { get; private set; }
    internal IndicatorManager Indicators => Pane.Indicators;
    internal ChartScriptStreams? ScriptStreams => Pane.ScriptStreams;

    internal void SetChartFullScreen(bool full)
    {
        AppWindow.SetPresenter(full
            ? Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen
            : Microsoft.UI.Windowing.AppWindowPresenterKind.Default);
        var from = full ? _bar : _fullScreenTools;
        var to = full ? _fullScreenTools : _bar;
        // Remove returns false when the palette is not in the source panel, for example when the
        // requested mode is already active, and then nothing is moved, so the element never gets a
        // second parent. Index 1 puts it back right after the title; index 0 puts it ahead of the
        // full-screen buttons.
        if (from.Children.Remove(_drawingPalette))
        {
            to.Children.Insert(full ? 0 : 1, _drawingPalette);
        }

        _bar.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        _fullScreenTools.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
    }

    internal FloatingChartWindow(MainWindow terminal, ChartGridCell cell, ChartViewport viewport, bool dockOnClose)
    {
        _bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Padding = new Thickness(12, 7, 12, 7),
        };
        _drawingPalette = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        _fullScreenTools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 4,
            Margin = new Thickness(8),
            Visibility = Visibility.Collapsed
        };
        // The passed viewport becomes the pane's starting view.
        Pane = new SecondaryChartPane(cell, false, true, terminal) { InitialViewport = viewport };
        DockOnClose = dockOnClose;
        Title = "Sylerex Chart · " + ChartLabel;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(960, 650));
        // root and crosshair are declared before the local functions so those functions can
        // capture them; they are assigned further down, and the functions run only from later
        // clicks, hence the null-forgiving operators.
        Grid? root = null;
        Microsoft.UI.Xaml.Controls.Primitives.ToggleButton? crosshair = null;
        void ToggleCrosshair() => crosshair!.IsChecked = !crosshair.IsChecked.GetValueOrDefault();
        // Unchecking the crosshair first makes its Unchecked handler run before the chosen tool is
        // applied.
        void SetDrawingMode(ChartDrawingTool tool)
        {
            crosshair!.IsChecked = false;
            Pane.SetDrawingTool(tool);
        }

        root = new Grid { Background = (Brush)Application.Current.Resources["MxBackground"] };
        var title = AlgoHubWindow.Text(ChartLabel, 14, true);
        title.VerticalAlignment = VerticalAlignment.Center;
        _bar.Children.Add(title);
        var drawingStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        _drawingPalette.Children.Add(drawingStrip);
        _bar.Children.Add(_drawingPalette);
        var indicators = new MenuFlyout();
        // Builds one submenu per catalog category, leaves out the schema with id "script", and
        // drops categories that end up with no items.
        foreach (var (groupId, groupName) in IndicatorManager.Catalog.Categories)
        {
            var submenu = ChartMenu.Group(groupName, "folder");
            foreach (var schema in IndicatorManager.Catalog.Schemas.Where(schema => schema.Category == groupId && schema.Id != "script"))
            {
                var item = new MenuFlyoutItem { Text = schema.Name, Icon = ChartMenu.Icon("chart-dots") };
                item.Click += (_, _) => Indicators.Add(schema.Id);
                submenu.Items.Add(item);
            }
            if (submenu.Items.Count > 0)
            {
                indicators.Items.Add(submenu);
            }
        }
        var indicatorHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        indicatorHeader.Children.Add(new Ico { Kind = "math-function", FontSize = 15 });
        indicatorHeader.Children.Add(new TextBlock { Text = "Indicators" });
        var indicatorButton = new DropDownButton { Content = indicatorHeader, Flyout = indicators };
        AutomationProperties.SetName(indicatorButton, "Indicators");
        // The Indicators button lives inside the palette, so it moves into the full-screen panel
        // together with the drawing strip.
        _drawingPalette.Children.Add(indicatorButton);
        _bar.Children.Add(AlgoHubWindow.ButtonFor("MScript", () => terminal.OpenMScript(null, this)));
        crosshair = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton { Content = "⌖", FontSize = 16, Padding = new Thickness(7, 2, 7, 2) };
        AutomationProperties.SetName(crosshair, "Crosshair");
        AutomationProperties.SetAutomationId(crosshair, "chart.crosshair");
        ToolTipService.SetToolTip(crosshair, "Crosshair (middle-click). Scroll up to zoom in, down to zoom out.");
        // Both handlers pass the button's current checked state, so the pane's crosshair always
        // matches the toggle.
        crosshair.Checked += (_, _) => Pane.SetDrawingTool(ChartDrawingTool.Crosshair, crosshair.IsChecked.GetValueOrDefault());
        crosshair.Unchecked += (_, _) => Pane.SetDrawingTool(ChartDrawingTool.Crosshair, crosshair.IsChecked.GetValueOrDefault());
        // Toggle requests from the pane go through the button, so the Checked and Unchecked
        // handlers above keep both sides in step.
        Pane.CrosshairToggleRequested += () => crosshair.IsChecked = !crosshair.IsChecked.GetValueOrDefault();
        _bar.Children.Add(crosshair);
        var drawings = new MenuFlyout();
        drawings.Items.Add(ChartMenu.Action("Pointer / Pan", "pointer", Pane.SetPointerMode, true));
        // The menu entry also toggles the button rather than the pane, for the same sync reason.
        drawings.Items.Add(ChartMenu.Action("Crosshair", ChartMenu.DrawingIcon(ChartDrawingTool.Crosshair), ToggleCrosshair, true));
        // The strip and the Draw menu share SetDrawingMode, so both clear the crosshair the same
        // way.
        ChartDrawingMenus.PopulateStrip(drawingStrip, SetDrawingMode);
        ChartDrawingMenus.Populate(drawings.Items, SetDrawingMode);
        _bar.Children.Add(new DropDownButton { Content = "Draw", Flyout = drawings });
        _bar.Children.Add(AlgoHubWindow.ButtonFor("Dock Chart", () => terminal.DockChartWindow(this)));
        _bar.Children.Add(ClassicUi.ToolButton("square", "", () => SetChartFullScreen(true), "Full-screen chart (F11)"));
        // Clearing DockOnClose before Close separates an explicit close from other ways the window
        // can close.
        _bar.Children.Add(AlgoHubWindow.ButtonFor("Close Chart", () => { DockOnClose = false; Close(); }));
        if (terminal.State.IsPreview)
        {
            _bar.Children.Add(new Border
            {
                Background = (Brush)Application.Current.Resources["MxPendingAmber"],
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "PREVIEW — SAMPLE DATA", FontSize = 11, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black) }
            });
        }
        // Row 0 sizes to the toolbar; row 1 takes the remaining height for the chart.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        // In a narrow window the toolbar scrolls horizontally instead of being clipped.
        root.Children.Add(new ScrollViewer
        {
            Content = _bar,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Grid.SetRow(Pane, 1);
        root.Children.Add(Pane);
        _fullScreenTools.Background = (Brush)Application.Current.Resources["MxPanel"];
        if (terminal.State.IsPreview)
        {
            _fullScreenTools.Children.Add(ClassicUi.Text("PREVIEW — SAMPLE DATA", 11, false, "MxPrimaryText", false));
        }
        _fullScreenTools.Children.Add(ClassicUi.ToolButton("external-link", "", () => SetChartFullScreen(false), "Return to window (Esc)"));
        _fullScreenTools.Children.Add(ClassicUi.ToolButton("layout-grid", "", () => terminal.DockChartWindow(this), "Dock chart"));
        // Shares row 1 with the pane and is added after it, so it draws over the chart.
        Grid.SetRow(_fullScreenTools, 1);
        root.Children.Add(_fullScreenTools);
        var fullScreenShortcut = new KeyboardAccelerator { Key = VirtualKey.F11 };
        fullScreenShortcut.Invoked += (sender, args) =>
        {
            // A visible bar means window mode, so F11 enters full screen; otherwise it returns to
            // window mode.
            SetChartFullScreen(_bar.Visibility == Visibility.Visible);
            args.Handled = true;
        };
        var escShortcut = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escShortcut.Invoked += (sender, args) =>
        {
            // Escape first cancels an active non-crosshair drawing tool, then exits full screen,
            // and otherwise leaves the key unhandled; a null overlay fails the pattern.
            if (Pane.DrawingsOverlay is { Tool: not ChartDrawingTool.Crosshair })

            {
                Pane.SetPointerMode();
                args.Handled = true;
            }
            else if (_fullScreenTools.Visibility == Visibility.Visible)
            {
                SetChartFullScreen(false);
                args.Handled = true;
            }
        };
        var deleteShortcut = new KeyboardAccelerator { Key = VirtualKey.Delete };
        deleteShortcut.Invoked += (sender, args) =>
        {
            // Delete is ignored while a TextBox has focus so text editing keeps the key; Handled
            // is true only when DeleteSelected reports success.
            if (FocusManager.GetFocusedElement(root.XamlRoot) is not TextBox)
            {
                args.Handled = Pane.DrawingsOverlay?.DeleteSelected() ?? false;
            }
        };
        root.KeyboardAccelerators.Add(deleteShortcut);
        root.KeyboardAccelerators.Add(fullScreenShortcut);
        root.KeyboardAccelerators.Add(escShortcut);
        Content = root;
        Activated += (_, args) =>
        {
            // Losing focus clears the crosshair so it does not stay drawn on an inactive window.
            if (args.WindowActivationState == WindowActivationState.Deactivated)
            {
                Pane.ClearCrosshair();
            }
        };
        Closed += (_, _) =>
        {
            // The viewport is read before Dispose, and the terminal is notified while the pane is
            // still alive.
            ClosingViewport = Pane.Viewport;
            terminal.OnScriptChartClosed(this);
            Pane.Dispose();
        };
    }
}
