/*
 * Builds a card that shows one symbol's position figures, rule summary and profit or loss, and
 * refreshes it from either a basket state or a symbol exposure. The constructor creates the
 * TextBlock fields once and lays them out in a grid of three columns, or four when an actions
 * element is supplied. Update later rewrites only those fields' text, tooltips and P/L colour,
 * choosing per call which source supplies each figure. Brushes are looked up by key in the
 * application resources, both at construction and on every Update.
 */
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace JalroLia;

internal sealed class BasketSummaryCard
{
    internal Border View { get; }

    /// <summary>
    /// These blocks are built once and placed in the layout by the constructor; Update only changes
    /// their text, tooltip, colour or visibility, so it must not replace them.
    /// </summary>
    private readonly TextBlock _status = Label("");
    private readonly TextBlock _rules = Label("");
    private readonly TextBlock _buy = Figure();
    private readonly TextBlock _sell = Figure();
    private readonly TextBlock _net = Figure();
    private readonly TextBlock _avgBuy = Figure();
    private readonly TextBlock _avgSell = Figure();
    private readonly TextBlock _breakeven = Figure();
    private readonly TextBlock _pnlLabel = Label("LIVE P/L");
    private readonly TextBlock _pnl = Figure(20);
    private readonly TextBlock _currency = Label("");

    internal BasketSummaryCard(string symbol, FrameworkElement? actions = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        // The fourth column exists only with actions, which is what lets the section added to
        // column 3 further down have a column of its own.
        if (actions is not null) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });

        var symbolPanel = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        symbolPanel.Children.Add(new TextBlock
        {
            Text = symbol,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("MxPrimaryText"),
        });
        symbolPanel.Children.Add(new Border
        {
            Child = _status,
            Background = Brush("MxSurfaceRaised"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 2, 5, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        symbolPanel.Children.Add(_rules);
        ToolTipService.SetToolTip(symbolPanel, symbol);
        AddSection(grid, 0, symbolPanel);

        var positionPanel = new Grid
        {
            ColumnSpacing = 10,
            RowSpacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        for (var c = 0; c < 3; c++) positionPanel.ColumnDefinitions.Add(new ColumnDefinition());
        for (var r = 0; r < 2; r++) positionPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddMetric(positionPanel, 0, 0, "BUY LOTS", _buy, "MxBuy");
        AddMetric(positionPanel, 1, 0, "SELL LOTS", _sell, "MxSell");
        AddMetric(positionPanel, 2, 0, "NET LOTS", _net);
        AddMetric(positionPanel, 0, 1, "AVG BUY", _avgBuy);
        AddMetric(positionPanel, 1, 1, "AVG SELL", _avgSell);
        AddMetric(positionPanel, 2, 1, "BREAKEVEN", _breakeven);
        AddSection(grid, 1, positionPanel);

        var pnlPanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        pnlPanel.Children.Add(_pnlLabel);
        pnlPanel.Children.Add(_pnl);
        pnlPanel.Children.Add(_currency);
        AddSection(grid, 2, pnlPanel);
        if (actions is not null) AddSection(grid, 3, actions);

        // Without actions the width is NaN, which leaves it to layout; with actions the card is
        // fixed at 610, matching the four column widths of 110 + 130 + 105 plus the star column.
        View = new Border
        {
            Child = grid,
            Background = Brush("MxSurfaceChip"),
            BorderBrush = Brush("MxDivider"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Width = actions is null ? double.NaN : 610,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(View, "basket.card." + symbol);
    }

    internal void Update(
        BasketState? basket,
        SymbolExposure? exposure,
        int? digits,
        string accountCurrency,
        bool preferBasketValuation = false)
    {
        // Because && binds tighter than ||, the basket is used when there is no exposure, or when
        // the caller prefers it and it has a valuation. With both present, the default false, or a
        // basket lacking a valuation, falls back to the exposure.
        var useBasket = basket is not null
            && (exposure is null || preferBasketValuation && basket.ValuationAvailable);
        var net = useBasket ? basket!.NetVolume : exposure?.NetVolume;
        var breakeven = useBasket ? basket!.BreakevenPrice : exposure?.BreakevenPrice;
        Set(_buy, BasketDisplay.Lots(useBasket ? basket!.LongVolume : exposure?.LongVolume));
        Set(_sell, BasketDisplay.Lots(useBasket ? basket!.ShortVolume : exposure?.ShortVolume));
        Set(_net, BasketDisplay.Lots(net));
        Set(_avgBuy, BasketDisplay.Price(useBasket ? basket!.AverageLongPrice : exposure?.AverageLongPrice, digits));
        Set(_avgSell, BasketDisplay.Price(useBasket ? basket!.AverageShortPrice : exposure?.AverageShortPrice, digits));
        // A missing breakeven with a net volume equal to zero is shown as "Hedged" with an
        // explanatory tooltip; a null net is compared as an empty string.
        var hedged = string.IsNullOrEmpty(breakeven)
            && DecimalStringOrder.Compare(net ?? "", "0") == 0;
        Set(
            _breakeven,
            hedged ? "Hedged" : BasketDisplay.Price(breakeven, digits),
            hedged ? "The net volume is zero." : null);
        // The status chip shows the basket status label whenever a basket exists, even while the figures
        // come from the exposure.
        Set(
            _status,
            basket is not null
                ? BasketWindow.BasketStatusLabel(basket.Status)
                : exposure is not null
                    ? $"{exposure.PositionCount} positions"
                    : "Exposure");
        // An empty caption collapses the rules line so it takes no space under the status chip.
        Set(_rules, RuleCaption(basket?.Rule, digits));
        _rules.Visibility = _rules.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // P/L comes from the exposure exactly when the figures do; otherwise the basket's P/L is
        // used only if its valuation is available, and an empty string is passed to Pnl.
        var sourceExposurePnl = !useBasket && exposure is not null;
        var (pnl, tone) = BasketDisplay.Pnl(
            sourceExposurePnl
                ? exposure!.UnrealizedPnl
                : basket is not null && basket.ValuationAvailable
                    ? basket.UnrealizedPnl
                    : "");
        // The label tells the user which source the P/L figure came from.
        Set(_pnlLabel, sourceExposurePnl ? "LIVE P/L" : "BASKET P/L");
        Set(_pnl, pnl);
        // Any tone other than profit, loss or neutral falls back to the primary text brush.
        _pnl.Foreground = Brush(tone switch
        {
            PnlTone.Profit => "MxProfit",
            PnlTone.Loss => "MxLoss",
            PnlTone.Neutral => "MxSecondaryText",
            _ => "MxPrimaryText",
        });
        // The passed account currency is used for exposure P/L or when the basket has no currency
        // of its own; otherwise the basket's currency is shown.
        Set(_currency, sourceExposurePnl || string.IsNullOrEmpty(basket?.AccountCurrency) ? accountCurrency : basket!.AccountCurrency);
    }

    /// <summary>
    /// Each rule entry keeps its raw value for filtering and a formatted text for display. Entries
    /// whose raw value compares as null or equal to zero are dropped. For example, a rule with only
    /// TakeProfitMoney set to a nonzero value yields "TP " followed by that money text. A null
    /// rule, or one with no such entries, yields an empty string.
    /// </summary>
    private static string RuleCaption(BasketRule? rule, int? digits)
    {
        if (rule is null) return "";
        (string Label, string? Raw, string Text)[] rules =
        [
            ("Above", rule.CloseAbovePrice, BasketDisplay.Price(rule.CloseAbovePrice, digits)),
            ("Below", rule.CloseBelowPrice, BasketDisplay.Price(rule.CloseBelowPrice, digits)),
            ("TP", rule.TakeProfitMoney, MoneyDisplay.DisplayMoney2(rule.TakeProfitMoney)),
            ("SL", rule.StopLossMoney, MoneyDisplay.DisplayMoney2(rule.StopLossMoney)),
            ("Trail", rule.TrailingDistance, MoneyDisplay.DisplayFixedDecimal(rule.TrailingDistance, 0)),
        ];
        return string.Join(" · ", rules
            .Where(item => DecimalStringOrder.Compare(item.Raw, "0") is not (null or 0))
            .Select(item => item.Label + " " + item.Text));
    }

    /// <summary>
    /// Every section after the first gets a one-pixel left divider, so columns are separated
    /// without an outer edge on the left.
    /// </summary>
    private static void AddSection(Grid card, int column, FrameworkElement element)
    {
        var section = new Border
        {
            Child = element,
            Padding = new Thickness(9, 8, 9, 8),
            BorderBrush = Brush("MxDivider"),
            BorderThickness = new Thickness(column == 0 ? 0 : 1, 0, 0, 0),
        };
        Grid.SetColumn(section, column);
        card.Children.Add(section);
    }

    private static void AddMetric(
        Grid container,
        int column,
        int row,
        string label,
        TextBlock value,
        string brush = "MxSecondaryText")
    {
        var labelControl = Label(label);
        // The chained assignment right-aligns both the caption and the shared value block.
        labelControl.TextAlignment = value.TextAlignment = TextAlignment.Right;
        labelControl.Foreground = Brush(brush);
        var panel = new StackPanel { Spacing = 1 };
        panel.Children.Add(labelControl);
        panel.Children.Add(value);
        Grid.SetColumn(panel, column);
        Grid.SetRow(panel, row);
        container.Children.Add(panel);
    }

    /// <summary>
    /// Text and tooltip are written only when they differ from what is already set, avoiding
    /// redundant property changes on frequent updates. Without an explicit tooltip, the value
    /// itself becomes the tooltip, so trimmed figures can still be read in full.
    /// </summary>
    private static void Set(TextBlock text, string value, string? tooltip = null)
    {
        if (text.Text != value) text.Text = value;
        if (!Equals(ToolTipService.GetToolTip(text), tooltip ?? value))
            ToolTipService.SetToolTip(text, tooltip ?? value);
    }

    private static TextBlock Label(string value) => new() { Text = value, FontSize = 10, Foreground = Brush("MxSecondaryText"), TextTrimming = TextTrimming.CharacterEllipsis };
    private static TextBlock Figure(double size = 13) => new() { FontSize = size, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Segoe UI Variable Text"), Foreground = Brush("MxPrimaryText"), TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Resource keys are resolved through Application.Current, so the card must be created and
    /// updated while the application and its resources are loaded.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
}
