/*
 * Draws horizontal trading lines for the selected symbol's positions and pending orders over a
 * chart canvas, and turns pointer gestures on them into protection and order edits. A 66 ms
 * dispatcher timer calls Refresh, which builds line descriptions from TerminalState, has the chart
 * engine project the prices to y on the host's queue, and lays out lanes back on the UI
 * dispatcher. Dragging a protection or pending line previews a price, releasing stages it, and the
 * floating confirmation's Set submits it; the price is then held as committed until the snapshot
 * shows it. Clicks open a trade dial or act on a line directly, and generation and gesture
 * counters discard engine results that arrive after a reset or a newer press.
 */
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using JalroLia.State;

namespace JalroLia;

/// <summary>
/// Reset clears every child of the canvas, so the canvas is expected to hold only the lanes, dial
/// and confirmation this overlay adds.
/// </summary>
internal sealed class ChartTradingOverlay : IDisposable
{
    /// <summary>
    /// Counts lanes whose projected centre fell inside the visible band on the last layout; it is
    /// set to 0 when no lines exist and on Reset.
    /// </summary>
    internal int VisibleLineCount { get; private set; }
    // Test seams; they stage and confirm through the same paths as pointer gestures.
    internal bool StageForTests(string lineId, double price)
    {
        // Applies the same gate as a pointer press: the line must exist as a lane, be draggable
        // and be manageable. The position entry line is never draggable, so it cannot be staged
        // here.
        if (!_lanes.TryGetValue(lineId, out var lane) || !lane.Spec.Draggable || !CanManage(lane.Spec)) return false;
        Stage(new Staged(lineId, lane.Spec.Kind, price, lane.Spec.Row, lane.Spec.PendingOrder));
        return true;
    }
    internal string? StagedLineForTests => _staged?.LineId;
    internal bool ConfirmationShownForTests => _confirmation?.Visibility == Visibility.Visible;
    internal string ConfirmationTextForTests => _protectionGap?.Text ?? "";
    /// <summary>
    /// Returns "" when the draft was submitted and cleared, otherwise the error text now on the
    /// confirmation, or "" if no confirmation has been built.
    /// </summary>
    internal string SetStagedForTests()
    {
        ConfirmStaged();
        return _staged is null ? "" : _protectionError?.Text ?? "";
    }
    internal void CancelStagedForTests()
    {
        ClearProtectionDraft();
        Refresh();
    }
    /// <summary>
    /// AxisGutter is the width kept free at the canvas's right edge, and every cell width is the
    /// canvas width minus it, floored at 0. LaneHeight sizes each lane, tag and chip; TagInset is
    /// the smallest left margin a tag can have.
    /// </summary>
    private const double AxisGutter = 64, LaneHeight = 18, TagInset = 10;
    private enum Kind { Position, StopLoss, TakeProfit, Pending, PendingStopLoss, PendingTakeProfit }
    /// <summary>
    /// One line to draw, rebuilt from state on every refresh. Row is set for position-side lines
    /// and PendingOrder for pending-side lines; Price is PriceText parsed, and Id is the lane's
    /// dictionary key and its identity across refreshes.
    /// </summary>
    private sealed record Spec(string Id, Kind Kind, string Label, string BrushKey, string PriceText,
        double Price, bool Draggable, bool Dashed, PositionRow? Row, PendingRow? PendingOrder);
    /// <summary>
    /// The elements of one drawn line. Layout replaces Spec on each pass, so handlers captured when
    /// the lane was created always read the current row or order.
    /// </summary>
    private sealed class Lane
    {
        public required Grid Visual;
        public required TextBlock Chip;
        public TextBlock? Live;
        public required Border Tag;
        public required Line Rule;
        public required Spec Spec;
    }
    /// <summary>
    /// A price chosen by a finished drag, waiting for Set or Cancel; Symbol comes from whichever of
    /// the position row or pending order is present.
    /// </summary>
    private sealed record Staged(string LineId, Kind Kind, double Price, PositionRow? Row, PendingRow? Pending)
    {
        public string? Symbol => Row?.Symbol ?? Pending?.Symbol;
    }

    private readonly MainWindow _window;
    private readonly Canvas _canvas;
    private readonly TerminalState _state;
    /// <summary>
    /// Returns the current chart host or null; projections and drag conversions are skipped while
    /// it is null.
    /// </summary>
    private readonly Func<ChartHost?> _chart;
    /// <summary>
    /// Optional supplier of rectangles that tags are shifted right to avoid; when null, tags stay
    /// at TagInset.
    /// </summary>
    private readonly Func<IReadOnlyList<Rect>>? _covered;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    private readonly Dictionary<string, Lane> _lanes = [];
    /// <summary>
    /// Prices confirmed with Set, keyed by line id and stamped in UTC; they are drawn in place of
    /// the snapshot price until ReconcileCommitted drops them.
    /// </summary>
    private readonly Dictionary<string, (double Price, DateTime StampedAt)> _committed = [];
    /// <summary>
    /// True while an engine projection is queued, so timer ticks do not stack projections; it is
    /// cleared when the result reaches the UI thread.
    /// </summary>
    private bool _projectionInFlight;
    /// <summary>
    /// Bumped by Reset; queued projection and release results carry the value they started with and
    /// do nothing if it has changed.
    /// </summary>
    private uint _generation;
    // Counts presses, so a queued release result from an earlier press is ignored.
    private uint _gesture;
    private ChartTradeDial? _dial;
    private Lane? _dialLane;
    private double _dialX;
    /// <summary>
    /// Environment.TickCount64 at the moment the dial opened, used to recognise the second click of
    /// a double click.
    /// </summary>
    private long _dialOpenedAt;
    private Staged? _staged;
    private Border? _confirmation;
    private TextBlock? _protectionGap;
    private TextBlock? _protectionError;
    private Button? _setProtection;
    private Lane? _dragLane;
    private double _dragStartX;
    private double _dragStartY;
    /// <summary>
    /// Last x used for panning; a non-null value means this gesture has turned into a chart pan.
    /// </summary>
    private double? _lanePanX;
    /// <summary>
    /// Set once vertical motion has made this gesture a price drag; from then on the gesture can no
    /// longer become a pan.
    /// </summary>
    private bool _dragMoved;
    /// <summary>
    /// Latest price converted from the pointer during a drag; cleared on press, release and capture
    /// loss.
    /// </summary>
    private double? _draftPrice;

    internal ChartTradingOverlay(MainWindow window, Canvas canvas, TerminalState state, Func<ChartHost?> chart,
        Func<IReadOnlyList<Rect>>? covered = null)
    {
        _window = window; _canvas = canvas; _state = state; _chart = chart; _covered = covered;
        // The timer runs on the window's dispatcher queue, so Refresh and everything it lays out
        // run on the UI thread, about fifteen times a second at 66 ms; Dispose stops it.
        _timer = window.DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(66);
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    public void Dispose() { _timer.Stop(); }

    /// <summary>Drops all lanes, drafts and the dial, and invalidates projections still in flight.</summary>
    internal void Reset()
    {
        // The generation is bumped first, so any projection or release result already queued finds
        // a different value and is dropped.
        _generation++; _dragLane = null; _lanePanX = null; _draftPrice = null;
        _committed.Clear(); DismissTradeDial(); ClearProtectionDraft();
        _lanes.Clear(); _canvas.Children.Clear(); VisibleLineCount = 0;
    }

    private List<Spec> BuildSpecs()
    {
        var specs = new List<Spec>();
        // With no selected symbol the list is empty, which makes Refresh reset the overlay.
        if (_state.SelectedSymbolId is not { } symbol) return specs;
        // Only lines of the selected symbol are drawn; a price that is missing or unparsable gets no line.
        void Add(string id, Kind kind, string label, string brush, string priceText, bool draggable,
            bool dashed, PositionRow? row, PendingRow? pendingOrder = null)
        {
            if (priceText != "—" && ChartSeriesMapping.TryParsePrice(priceText, out var price))
                specs.Add(new Spec(id, kind, label, brush, priceText, price, draggable, dashed, row, pendingOrder));
        }
        foreach (var r in _state.Positions.Where(r => r.Symbol == symbol))
        {
            // The entry line is solid and fixed; only its stop-loss and take-profit lines can be dragged.
            var color = r.Direction == "SHORT" ? "MxShortLine" : "MxLongLine";
            // Id prefixes keep position and pending lines apart even when their ids are equal, for
            // example "sl-42" against "pending-sl-42".
            Add($"position-{r.PositionId}", Kind.Position, "", color, r.AveragePrice, false, false, r);
            Add($"sl-{r.PositionId}", Kind.StopLoss, "SL", "MxLoss", r.StopLoss, true, true, r);
            Add($"tp-{r.PositionId}", Kind.TakeProfit, "TP", "MxProfit", r.TakeProfit, true, true, r);
        }
        // A resting pending price is itself the editable owner: its level, stop-loss, and take-profit are
        // three sibling lines, not one aggregate line with protection hidden in a secondary action.
        foreach (var r in _state.Pending.Where(r => r.Symbol == symbol))
        {
            Add($"pending-{r.PendingOrderId}", Kind.Pending, $"{r.TypeLabel} {r.Volume}", "MxSecondaryText",
                // The order's own trigger level; SL/TP are separate sibling lines.
                r.TriggerPrice, true, true, null, r);
            Add($"pending-sl-{r.PendingOrderId}", Kind.PendingStopLoss, "Pending SL", "MxSecondaryText",
                r.StopLoss, true, true, null, r);
            Add($"pending-tp-{r.PendingOrderId}", Kind.PendingTakeProfit, "Pending TP", "MxSecondaryText",
                r.TakeProfit, true, true, null, r);
        }
        var draft = _staged;
        // The All check keeps a draft from duplicating a line the snapshot already supplies. Only
        // position drafts are added here; a pending draft is drawn only while its sibling line
        // exists.
        if (draft?.Row is { } draftRow && specs.All(spec => spec.Id != draft.LineId))
        {
            var isStopLoss = draft.Kind == Kind.StopLoss;
            // A staged protection price may not exist on the position yet. Projecting it from the gesture
            // keeps the line where the trader placed it until it is confirmed or cancelled.
            Add(draft.LineId, draft.Kind, isStopLoss ? "SL" : "TP", isStopLoss ? "MxLoss" : "MxProfit",
                FormatForSymbol(draft.Price), true, true, draftRow, null);
        }
        return specs;
    }

    internal void Refresh()
    {
        // A draft whose row stopped being manageable (disconnected, gone, busy or reconciling) is
        // dropped before specs are built, so it is neither drawn nor confirmable.
        if (_staged is { } draft && !CanManage(draft)) ClearProtectionDraft();
        var specs = BuildSpecs();
        // Runs before layout, so a commit that the snapshot now matches no longer overrides the
        // drawn price.
        ReconcileCommitted(specs);
        // Reset bumps the generation, so a projection still in flight for the old lines is
        // discarded when it returns.
        if (specs.Count == 0) { if (_lanes.Count > 0) Reset(); VisibleLineCount = 0; return; }
        var height = (float)_canvas.ActualHeight;
        // An unmeasured canvas, a projection already queued or a missing chart host skips this
        // tick; the next tick tries again.
        if (height <= 0 || _projectionInFlight || _chart() is not { } host) return;
        _projectionInFlight = true;
        var generation = _generation;
        // Prices are captured now, preferring drag, staged and committed prices over the snapshot,
        // so the result matches this moment even if state changes while the engine works.
        var prices = specs.Select(s => DraftPrice(s.Id) ?? s.Price).ToArray();
        // The engine runs the projection on the host's queue, and the result is sent back to the
        // UI dispatcher because lanes are UI elements.
        host.Enqueue(engine =>
        {
            var ys = new float[prices.Length];
            for (var i = 0; i < prices.Length; i++)
                ys[i] = ChartEngineInterop.mfx_engine_price_to_y_h(engine, prices[i], height);
            _window.DispatcherQueue.TryEnqueue(() =>
            {
                // Cleared whatever the generation, so projection can resume on the next tick even
                // after a reset.
                _projectionInFlight = false;
                if (generation == _generation) Layout(specs, ys, height);
            });
        });
    }

    private void Layout(List<Spec> specs, float[] ys, float height)
    {
        // Lanes whose ids are absent from the new specs are removed from both the canvas and the
        // dictionary.
        var alive = specs.Select(s => s.Id).ToHashSet();
        foreach (var key in _lanes.Keys.Where(k => !alive.Contains(k)).ToList())
        { _canvas.Children.Remove(_lanes[key].Visual); _lanes.Remove(key); }
        var cellWidth = Math.Max(0, _canvas.ActualWidth - AxisGutter);
        var visible = 0;
        for (var i = 0; i < specs.Count; i++)
        {
            var spec = specs[i];
            if (!_lanes.TryGetValue(spec.Id, out var lane))
            { lane = CreateLane(spec); _lanes[spec.Id] = lane; _canvas.Children.Add(lane.Visual); }
            lane.Spec = spec;
            // The chip shows the draft, staged or committed price when one applies, so it agrees
            // with where the lane is drawn.
            lane.Chip.Text = DraftPrice(spec.Id) is { } p ? FormatForSymbol(p) : spec.PriceText;
            // The canvas width can change between passes, so the rule's end is updated on every
            // projection pass, not only when the lane is created.
            lane.Rule.X2 = cellWidth;
            if (spec.Kind == Kind.Position && spec.Row is { } liveRow && lane.Live is not null)
            {
                lane.Live.Text = liveRow.UnrealizedPnl;
                lane.Live.Foreground = Application.Current.Resources[liveRow.PnlTone switch
                {
                    PnlTone.Profit => "MxProfit", PnlTone.Loss => "MxLoss", _ => "MxSecondaryText"
                }] as Brush;
            }
            var y = ys[i];
            // A lane is shown only when its centre is at least 10 pixels inside the canvas; for a
            // height of 400 that is y from 10 to 390. Its top is still set while hidden, so the
            // confirmation can anchor to it and report "Outside view".
            var visibleLane = y >= 10 && y <= height - 10;
            Canvas.SetTop(lane.Visual, Math.Round(y - lane.Visual.Height / 2));
            lane.Visual.Visibility = visibleLane ? Visibility.Visible : Visibility.Collapsed;
            if (!visibleLane) continue;
            // Every lane spans the price cell, so the chip sits at its right edge beside the axis.
            lane.Visual.Width = cellWidth;
            lane.Tag.Margin = new Thickness(TagLeft(y, lane.Tag), 0, 0, 0);
            // The dragged or staged lane is raised above its neighbours, so it stays on top where
            // lines overlap.
            Canvas.SetZIndex(lane.Visual, _dragLane == lane || _staged?.LineId == spec.Id ? 1 : 0);
            visible++;
        }
        VisibleLineCount = visible;
        // The dial and confirmation are placed after every lane, because both read the Canvas top
        // that this loop sets.
        PlaceTradeDial();
        PlaceProtectionConfirmation();
    }

    /// <summary>Shifts the tag right past any covered area that overlaps its row, keeping it inside
    /// the price cell.</summary>
    private double TagLeft(double y, Border tag)
    {
        // Example: a 150-wide tag whose row overlaps a covered area spanning 0 to 120 moves from
        // 10 to 128; on an 800-wide canvas the cell is 736 wide, so the limit is 736 - 150 - 4 =
        // 582 and 128 stands.
        var left = TagInset;
        if (_covered is null) return left;
        // Before the tag is measured, 150 is used as its width.
        var width = tag.ActualWidth > 0 ? tag.ActualWidth : 150;
        // The row band is widened by 2 pixels on each side, so a covered area that only touches
        // the lane still pushes the tag.
        var top = y - LaneHeight / 2 - 2; var bottom = y + LaneHeight / 2 + 2;
        // Areas are taken from left to right, so after shifting past one area the tag is tested
        // against the next one at its new position.
        foreach (var area in _covered().OrderBy(area => area.Left))
            if (area.Bottom > top && area.Top < bottom && area.Left < left + width && area.Right > left)
                left = area.Right + 8;
        var cellWidth = Math.Max(0, _canvas.ActualWidth - AxisGutter);
        // The tag can never move left of TagInset, even when the cell is too narrow to fit it.
        return Math.Max(TagInset, Math.Min(left, cellWidth - width - 4));
    }

    internal IReadOnlyList<(string Id, double Left, double Right)> TagSpansForTests =>
        _lanes.Values.Where(lane => lane.Visual.Visibility == Visibility.Visible)
            .Select(lane => (lane.Spec.Id, lane.Tag.Margin.Left, lane.Tag.Margin.Left + lane.Tag.ActualWidth)).ToList();

    private Lane CreateLane(Spec spec)
    {
        Brush Res(string key) => (Brush)Application.Current.Resources[key];
        var lineBrush = Res(spec.BrushKey);
        var pendingOrder = spec.PendingOrder is not null;
        // LaneGrid sets the cursor: north-south for draggable lines, an arrow for the others.
        var root = new LaneGrid(spec.Draggable) { Height = LaneHeight };

        // A transparent background makes the whole lane hit-testable while the rule and tag draw over it.
        var visual = new Grid { Background = new SolidColorBrush(Colors.Transparent) };
        // Dashed rules are drawn slightly translucent.
        var rule = new Line { X1 = 0, Y1 = 9.5, Y2 = 9.5, Stroke = lineBrush, StrokeThickness = 1, Opacity = spec.Dashed ? 0.9 : 1 };
        if (spec.Dashed) rule.StrokeDashArray = [4, 3];
        visual.Children.Add(rule);
        TextBlock? live = null;

        // Trade details share the same vertical centre as the price chip, not the price-cell bottom.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        // A position tag shows side and volume on the line colour followed by the live P&L, which
        // Layout keeps up to date; every other line shows only its label.
        if (spec.Kind == Kind.Position && spec.Row is { } position)
        {
            content.Children.Add(new Border
            {
                Background = lineBrush, Child = Part(
                    (position.Direction == "SHORT" ? "Sell" : "Buy") + " " + position.Volume,
                    new SolidColorBrush(Colors.White), true)
            });
            live = Part(position.UnrealizedPnl, Res("MxSecondaryText"), true);
            content.Children.Add(live);
        }
        else content.Children.Add(Part(spec.Label, pendingOrder ? Res("MxPrimaryText") : lineBrush, !pendingOrder));

        var tag = new Border
        {
            Child = content, Height = LaneHeight, Background = Res("MxPanel"),
            BorderBrush = pendingOrder ? Res("MxInputBorder") : lineBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(TagInset, 0, 0, 0)
        };
        visual.Children.Add(tag);

        var isPosition = spec.Kind == Kind.Position;
        // The position chip is white on the line colour, pending-order chips use neutral text and
        // surface, and protection chips use the line colour on the panel.
        var chip = new TextBlock
        {
            Text = spec.PriceText, FontSize = 11,
            FontWeight = pendingOrder ? Microsoft.UI.Text.FontWeights.Normal : Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = isPosition ? new SolidColorBrush(Colors.White) : pendingOrder ? Res("MxPrimaryText") : lineBrush,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // The chip has a fixed width, so the price text does not drive its size.
        var chipWidget = new Border
        {
            Background = isPosition ? lineBrush : Res(pendingOrder ? "MxSurfaceRaised" : "MxPanel"),
            BorderBrush = isPosition ? null : pendingOrder ? Res("MxInputBorder") : lineBrush,
            BorderThickness = new Thickness(isPosition ? 0 : 1),
            CornerRadius = new CornerRadius(3), Height = LaneHeight, Width = 56,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0), Child = chip
        };
        root.Children.Add(visual);
        root.Children.Add(chipWidget);
        var lane = new Lane
        {
            Visual = root, Chip = chip, Live = live, Tag = tag, Rule = rule, Spec = spec
        };

        // Handlers capture this lane object rather than a spec, so after Layout swaps lane.Spec
        // they act on the current data.
        root.PointerPressed += (_, e) => OnLanePressed(lane, e);
        root.PointerMoved += (_, e) => OnLaneMoved(lane, e);
        root.PointerReleased += (_, e) => OnLaneReleased(lane, e);
        // A double tap opens modify only on an entry line or a pending trigger line that is still
        // manageable.
        root.DoubleTapped += (_, e) =>
        {
            if ((lane.Spec.Kind == Kind.Position || lane.Spec.Kind == Kind.Pending) && CanManage(lane.Spec))
            { e.Handled = true; OnDialAction(lane.Spec, TradeDialAction.Modify); }
        };
        // Capture loss ends the gesture without a release: the dragged price reverts. Only the lane that
        // owns the drag reacts, so an unrelated drag is never discarded.
        root.PointerCaptureLost += (_, _) =>
        {
            if (ReferenceEquals(_dragLane, lane)) { _dragLane = null; _lanePanX = null; _draftPrice = null; Refresh(); }
        };
        AutomationProperties.SetName(root, spec.Kind switch
        {
            Kind.Position => $"Position at {spec.PriceText}",
            _ => $"{spec.Label} at {spec.PriceText}"
        });
        return lane;
    }

    private static TextBlock Part(string text, Brush foreground, bool strong) =>
        new()
        {
            Text = text, FontSize = 10.5,
            FontWeight = strong ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            Foreground = foreground, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 1)
        };

    private void OnLanePressed(Lane lane, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var pointer = e.GetCurrentPoint(_canvas);
        // A gesture starts only for a left press on a manageable line whose pointer capture
        // succeeds; otherwise the event is left unhandled. Incrementing _gesture invalidates a
        // release conversion still queued from an earlier press.
        if (!pointer.Properties.IsLeftButtonPressed || !CanManage(lane.Spec) || !lane.Visual.CapturePointer(e.Pointer)) return;
        _dragLane = lane; _gesture++; _dragMoved = false; _draftPrice = null; _lanePanX = null;
        _dragStartX = pointer.Position.X; _dragStartY = pointer.Position.Y;
        e.Handled = true;
    }

    private void OnLaneMoved(Lane lane, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var pointer = e.GetCurrentPoint(_canvas);
        if (!ReferenceEquals(_dragLane, lane) || !pointer.Properties.IsLeftButtonPressed) return;
        var x = pointer.Position.X; var y = pointer.Position.Y;
        var dx = Math.Abs(x - _dragStartX); var dy = Math.Abs(y - _dragStartY);
        // Mostly horizontal motion before any price drag pans the chart for the rest of this gesture.
        if (_lanePanX is not null || (!_dragMoved && dx >= 5 && dx > dy))
        {
            // Each move pans by the distance since the previous pan point: starting at 100, a move
            // to 110 pans 10, then a move to 115 pans 5.
            var delta = x - (_lanePanX ?? _dragStartX);
            _lanePanX = x;
            _window.PanChartFromTradeLine(delta);
            e.Handled = true;
            return;
        }
        // The entry line never drags, and vertical motion under 3 pixels before a drag starts is
        // ignored.
        if (!lane.Spec.Draggable || (!_dragMoved && dy < 3)) return;
        _dragMoved = true;
        e.Handled = true;
        // The engine converts y to a price; a result that arrives after this lane's drag ended is dropped.
        var height = (float)_canvas.ActualHeight;
        if (_chart() is not { } host || height <= 0) return;
        host.Enqueue(engine =>
        {
            var price = ChartEngineInterop.mfx_engine_y_to_price_h(engine, (float)y, height);
            _window.DispatcherQueue.TryEnqueue(() =>
            {
                // Results that are not finite or not positive are ignored, and so is any result
                // for a lane that no longer owns the drag.
                if (!ReferenceEquals(_dragLane, lane) || !double.IsFinite(price) || price <= 0) return;
                _draftPrice = price;
                lane.Chip.Text = FormatForSymbol(price);
                // The lane follows the pointer directly instead of waiting for the next projection
                // pass.
                Canvas.SetTop(lane.Visual, Math.Round(y - lane.Visual.Height / 2));
                lane.Tag.Margin = new Thickness(TagLeft(y, lane.Tag), 0, 0, 0);
                PlaceProtectionConfirmation();
            });
        });
    }

    private void OnLaneReleased(Lane lane, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // A release while the left button is still down, or on a lane that does not own the drag,
        // is ignored.
        if (!ReferenceEquals(_dragLane, lane) || e.GetCurrentPoint(_canvas).Properties.IsLeftButtonPressed) return;
        var released = e.GetCurrentPoint(_canvas).Position;
        var dx = Math.Abs(released.X - _dragStartX); var dy = Math.Abs(released.Y - _dragStartY);
        // The gesture is reclassified from the release point, with a pan taking precedence; a move
        // of 3 pixels or more on a draggable line counts as a drag even if no move event converted
        // a price.
        var wasPan = _lanePanX is not null || (!_dragMoved && dx >= 5 && dx > dy);
        var wasDrag = _dragMoved || lane.Spec.Draggable && dy >= 3;
        // Drag state is cleared before the asynchronous conversion, which relies on the captured
        // generation and gesture counters instead.
        _dragLane = null; _lanePanX = null; _dragMoved = false; _draftPrice = null;
        lane.Visual.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
        if (wasPan) { _window.FinishChartPan(); return; }
        if (!CanManage(lane.Spec)) return;
        if (wasDrag)
        {
            var generation = _generation; var gesture = _gesture;
            var height = (float)_canvas.ActualHeight;
            if (_chart() is not { } host || height <= 0) return;
            host.Enqueue(engine =>
            {
                // The staged price comes from the release point's y, not from the last preview
                // price.
                var price = ChartEngineInterop.mfx_engine_y_to_price_h(engine, (float)released.Y, height);
                _window.DispatcherQueue.TryEnqueue(() =>
                {
                    // A reset or a newer press revokes the gesture even if the queued result is already in flight.
                    if (generation == _generation && gesture == _gesture && double.IsFinite(price) && price > 0
                        && CanManage(lane.Spec))
                        Stage(new Staged(lane.Spec.Id, lane.Spec.Kind, price, lane.Spec.Row, lane.Spec.PendingOrder));
                });
            });
        }
        // A click on a position or pending line opens the trade dial; a click on a protection line acts
        // on that protection directly.
        else if (lane.Spec.Kind is Kind.Position or Kind.Pending) OpenTradeDial(lane.Spec.Id, released.X);
        else OnDialAction(lane.Spec, lane.Spec.Kind is Kind.StopLoss or Kind.PendingStopLoss ? TradeDialAction.StopLoss : TradeDialAction.TakeProfit);
    }

    /// <summary>
    /// A position is manageable only while trading is connected, the row is still in the current
    /// positions, and it has no action in flight and no reconciliation under way.
    /// </summary>
    private bool CanManage(PositionRow row) =>
        _state.IsConnectedForTrading && _state.Positions.Contains(row) &&
        !_state.RowActionInFlight(row.PositionId) && !_state.RowIsReconciling(row.PositionId);

    private bool CanManage(Spec spec) => spec.PendingOrder is { } order
        ? _state.CanEditPendingOrder(order) : spec.Row is { } row && CanManage(row);

    private bool CanManage(Staged draft) => draft.Pending is { } order ? _state.CanEditPendingOrder(order)
        : draft.Row is { } row && CanManage(row);

    /// <summary>
    /// Precedence: while "sl-42" is dragged the preview wins; after release the staged price wins
    /// until Set or Cancel; after Set the committed price holds until it is reconciled.
    /// </summary>
    private double? DraftPrice(string id)
        => _dragLane?.Spec.Id == id && _draftPrice is { } dragged ? dragged
           : _staged?.LineId == id ? _staged.Price
           : _committed.TryGetValue(id, out var confirmed) ? confirmed.Price : null;

    private void ReconcileCommitted(List<Spec> specs)
    {
        if (_committed.Count == 0) return;
        // Half of the symbol's price step: the snapshot matches once it shows the committed price.
        var epsilon = 0.5 * Math.Pow(10d, -PrecisionForSymbol());
        foreach (var id in _committed.Keys.ToList())
        {
            var (price, stampedAt) = _committed[id];
            var spec = specs.FirstOrDefault(candidate => candidate.Id == id);
            var rowID = spec?.Row?.PositionId ?? spec?.PendingOrder?.PendingOrderId;
            // Any pending-order edit in flight keeps every commit alive, in addition to actions or
            // reconciliation on the line's own row.
            var pendingCommitInFlight = _state.PendingOrderEditInFlight || rowID is not null &&
                (_state.RowActionInFlight(rowID) || _state.RowIsReconciling(rowID));
            // A commit is dropped once its line is gone, the snapshot shows the committed price, or two
            // seconds have passed with no pending edit or row action still in flight.
            if (spec is null || Math.Abs(spec.Price - price) <= epsilon ||
                !pendingCommitInFlight && DateTime.UtcNow - stampedAt > TimeSpan.FromSeconds(2))
                _committed.Remove(id);
        }
    }

    internal bool OpenTradeDial(string lineId, double x)
    {
        // Only entry and pending trigger lines that are still manageable open a dial; false means
        // no dial was opened.
        if (!_lanes.TryGetValue(lineId, out var lane) ||
            lane.Spec.Kind is not (Kind.Position or Kind.Pending) || !CanManage(lane.Spec)) return false;
        // A click on the lane whose dial is already open closes it and returns false instead of
        // reopening it.
        var toggled = ReferenceEquals(_dialLane, lane);
        DismissTradeDial();
        if (toggled) return false;
        _dialLane = lane; _dialX = x; _dialOpenedAt = Environment.TickCount64;
        _dial = new ChartTradeDial(lane.Spec.Kind == Kind.Pending,
            action => OnDialAction(lane.Spec, action),
            () =>
            {
                // A dismiss within 500 ms of opening is the second click of a double click:
                // it opens the modify dialog after closing the dial.
                var sameTap = (Environment.TickCount64 - _dialOpenedAt) <= 500;
                DismissTradeDial(); if (sameTap) OnDialAction(lane.Spec, TradeDialAction.Modify);
            });
        // Z-index 3 puts the dial above the confirmation at 2 and the lanes at 0 or 1.
        Canvas.SetZIndex(_dial, 3); _canvas.Children.Add(_dial);
        PlaceTradeDial();
        return true;
    }
    internal void DismissTradeDial()
    { if (_dial is not null) _canvas.Children.Remove(_dial); _dial = null; _dialLane = null; }

    private void PlaceTradeDial()
    {
        if (_dial is null || _dialLane is not { } lane) return;
        // The dial closes itself when its lane is hidden, removed or no longer manageable.
        if (lane.Visual.Visibility != Visibility.Visible || !_lanes.ContainsKey(lane.Spec.Id) || !CanManage(lane.Spec))
        { DismissTradeDial(); return; }
        // The dial sits left of and above the clicked point on the line, kept inside the canvas.
        const double pad = AxisGutter;
        // Example: a click at x 300 puts the dial's left edge at 236; the clamp keeps its right
        // edge clear of the gutter, and its top is the lane centre minus 64, kept inside the
        // canvas height.
        Canvas.SetLeft(_dial, Math.Clamp(_dialX - pad, 0, Math.Max(0, _canvas.ActualWidth - AxisGutter - ChartTradeDial.Diameter)));
        Canvas.SetTop(_dial, Math.Clamp(Canvas.GetTop(lane.Visual) + LaneHeight / 2 - pad,
            0, Math.Max(0, _canvas.ActualHeight - ChartTradeDial.Diameter)));
    }

    private void OnDialAction(Spec spec, TradeDialAction action)
    {
        // The dial is always closed first, then manageability is checked again because the spec
        // may have gone stale since the lane was clicked.
        DismissTradeDial();
        if (!CanManage(spec)) return;
        if (spec.PendingOrder is { } order)
        {
            // On the order's own line stop-loss and take-profit place protection; close cancels the order,
            // anything else opens the pending edit.
            if (spec.Kind == Kind.Pending && action is TradeDialAction.StopLoss or TradeDialAction.TakeProfit)
                _state.PlaceChartProtection(order, action == TradeDialAction.StopLoss);
            else if (action == TradeDialAction.Close) _window.ShowCancelPendingForRow(order);
            else _window.ShowPendingEditFromChart(order, action);
        }
        else if (spec.Row is { } row)
        {
            // Only on the entry line do these actions place protection directly; a click on an
            // existing stop-loss or take-profit line arrives with that line's kind and opens the
            // modify dialog for that action.
            if (spec.Kind == Kind.Position && action is TradeDialAction.StopLoss or TradeDialAction.TakeProfit)
                _state.PlaceChartProtection(row, action == TradeDialAction.StopLoss);
            else if (action == TradeDialAction.Close) _window.ShowCloseDialogForRow(row);
            else _window.ShowModifyDialogWithDraft(row, null, null, action);
        }
    }

    /// <summary>
    /// Returns null when no chart quote exists, which ConfirmStaged treats as having no live price.
    /// </summary>
    private WatchRow? QuoteFor(PositionRow row) => _state.ChartQuote(row.Symbol);

    private void Stage(Staged draft)
    {
        // Only one draft exists at a time; staging a new line replaces the previous draft.
        _staged = draft;
        // A new draft replaces any commit on this line that is still waiting for its echo.
        _committed.Remove(draft.LineId);
        // The previous error is cleared so the new price starts without one.
        if (_protectionError is not null) _protectionError.Text = "";
        Refresh();
    }
    private void ClearProtectionDraft()
    {
        _staged = null;
        // The confirmation is removed from the canvas, and the next placement builds a fresh one.
        if (_confirmation is not null) { _canvas.Children.Remove(_confirmation); _confirmation = null; }
    }

    private void PlaceProtectionConfirmation()
    {
        // During a drag with a converted price, a preview draft is built from the dragged lane, so
        // the confirmation follows the pointer with Set disabled until release.
        var liveDraft = _dragLane?.Spec.Id is { } liveId && _dragLane.Spec.Draggable && _draftPrice is { } dragPrice
            ? new Staged(liveId, _dragLane.Spec.Kind, dragPrice, _dragLane.Spec.Row, _dragLane.Spec.PendingOrder) : null;
        if (liveDraft is null && _staged is null)
        {
            if (_confirmation is not null) _confirmation.Visibility = Visibility.Collapsed;
            return;
        }
        var staged = liveDraft ?? _staged!;
        if (!_lanes.TryGetValue(staged.LineId, out var lane)) { if (_confirmation is not null) _confirmation.Visibility = Visibility.Collapsed; return; }
        _confirmation ??= BuildProtectionConfirmation();
        _confirmation.Visibility = Visibility.Visible;
        _setProtection!.IsEnabled = liveDraft is null;
        // The gap is appended with "Outside view" when the lane is collapsed because its price
        // lies beyond the visible band.
        _protectionGap!.Text = lane.Visual.Visibility == Visibility.Visible ? GapText(staged)
            : GapText(staged) + " · Outside view";
        // Fallback sizes are used until the confirmation has been measured; SizeChanged places it
        // again once real sizes exist.
        var width = _confirmation.ActualWidth > 0 ? _confirmation.ActualWidth : 250;
        var height = _confirmation.ActualHeight > 0 ? _confirmation.ActualHeight : 30;
        var cellWidth = Math.Max(0, _canvas.ActualWidth - AxisGutter);
        // The box sits 8 pixels right of the tag and is clamped to stay within the price cell.
        var left = lane.Tag.Margin.Left + (lane.Tag.ActualWidth > 0 ? lane.Tag.ActualWidth : 150) + 8;
        Canvas.SetLeft(_confirmation, Math.Max(4, Math.Min(left, cellWidth - width - 4)));
        Canvas.SetTop(_confirmation, Math.Clamp(Canvas.GetTop(lane.Visual) + LaneHeight / 2 - height / 2,
            4, Math.Max(4, _canvas.ActualHeight - height - 4)));
    }
    private string GapText(Staged draft)
    {
        var target = FormatForSymbol(draft.Price);
        var quote = draft.Symbol is { } symbol
            ? _state.WatchRows.FirstOrDefault(row => row.SymbolId == symbol) : null;
        // Long protection is measured from the bid and short from the ask; for pending orders,
        // sells use the bid and buys the ask.
        var fromBid = draft.Row is { } row ? row.Direction == "LONG"
            : draft.Pending is { } order && !IsBuy(order);
        var market = fromBid ? quote?.Bid : quote?.Ask;
        // Example: quote precision 5 gives precision 4, so a target of 1.10250 against a bid of
        // 1.10130 reads 0.0012 × 10^4 = "12 pips from bid".
        var precision = Math.Max(0, (quote?.PricePrecision ?? 1) - 1);
        return market is not null && ChartSeriesMapping.TryParsePrice(market, out var marketPrice)
            ? $"{target} · {Math.Abs(draft.Price - marketPrice) * Math.Pow(10, precision):0.#} pips from {(fromBid ? "bid" : "ask")}" : target;
    }
    /// <summary>
    /// Both side spellings count as a buy; any other value is treated as a sell.
    /// </summary>
    private static bool IsBuy(PendingRow order) => order.Side is "SIDE_BUY" or "BUY";
    private Border BuildProtectionConfirmation()
    {
        Brush Res(string key) => (Brush)Application.Current.Resources[key];
        _protectionGap = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = Res("MxPrimaryText"), Margin = new Thickness(4, 0, 4, 0) };
        _protectionError = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Res("MxLoss"), Margin = new Thickness(4, 0, 4, 2), Visibility = Visibility.Collapsed };
        // The error line is shown only while it has text, so clearing the text also hides it.
        _protectionError.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => _protectionError.Visibility = _protectionError.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible);
        _setProtection = new Button { Content = "Set", Style = (Style)Application.Current.Resources["AccentButtonStyle"], Height = 22, MinWidth = 44, Padding = new Thickness(TagInset, 0, TagInset, 0), FontSize = 11, CornerRadius = new CornerRadius(4) };
        AutomationProperties.SetAutomationId(_setProtection, "chart.level.set");
        _setProtection.Click += (_, _) => ConfirmStaged();
        var cancel = new Button { Content = "Cancel", Height = 22, Padding = new Thickness(8, 0, 8, 0), FontSize = 11, CornerRadius = new CornerRadius(4) };
        AutomationProperties.SetAutomationId(cancel, "chart.level.cancel");
        cancel.Click += (_, _) => { ClearProtectionDraft(); Refresh(); };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        row.Children.Add(_protectionGap); row.Children.Add(_setProtection); row.Children.Add(cancel);
        var content = new StackPanel { Spacing = 3 }; content.Children.Add(row); content.Children.Add(_protectionError);
        var confirmation = new Border { Child = content, Padding = new Thickness(4), MaxWidth = 330, CornerRadius = new CornerRadius(6), Background = Res("MxPanel"), BorderBrush = Res("MxInputBorder"), BorderThickness = new Thickness(1) };
        // Re-placed once measured, because the first placement used the fallback sizes.
        confirmation.SizeChanged += (_, _) => PlaceProtectionConfirmation();
        Canvas.SetZIndex(confirmation, 2); _canvas.Children.Add(confirmation);
        return confirmation;
    }
    /// <summary>Submits the staged price. A validation or submission error stays on the confirmation; on
    /// success the price is kept as committed until the snapshot shows it.</summary>
    private void ConfirmStaged()
    {
        // Manageability is checked again, since the row may have become busy or disappeared after
        // staging.
        if (_staged is not { } draft || !CanManage(draft)) return;
        var price = FormatForSymbol(draft.Price);
        string? error;
        if (draft.Pending is { } order)
        {
            // Only the dragged level changes; the other two keep the order's current values, with
            // unset or zero levels sent as empty.
            var trigger = draft.Kind == Kind.Pending ? price : order.TriggerPrice;
            var sl = draft.Kind == Kind.PendingStopLoss ? price : PendingLevel(order.StopLoss);
            var tp = draft.Kind == Kind.PendingTakeProfit ? price : PendingLevel(order.TakeProfit);
            // The trigger is checked only when the trigger line was moved, and the edit is
            // submitted only if that check returns no error.
            error = (draft.Kind == Kind.Pending ? PendingTriggerError(order, trigger) : null)
                ?? _state.EditPendingOrder(order, order.Volume, trigger, sl, tp);
        }
        else if (draft.Row is { } row)
        {
            // A level shown as "—" is sent as empty, so the untouched protection stays unset.
            var stopLoss = draft.Kind == Kind.StopLoss ? price : EmptyIfUnavailable(row.StopLoss);
            var takeProfit = draft.Kind == Kind.TakeProfit ? price : EmptyIfUnavailable(row.TakeProfit);
            var quote = QuoteFor(row);
            // Without a live quote, or while market submissions are blocked by price, nothing is
            // validated or sent.
            error = quote is null || _state.MarketSubmissionBlockedByPrice(row.Symbol) ? "Wait for a live price before setting protection."
                : ProtectionValidation.Validate(row.Direction, quote.Bid, quote.Ask, stopLoss, takeProfit);
            if (error is null)
            {
                // Protection is modified against the row's working action order when it has one,
                // else against the position itself.
                var orderID = row.ActionOrderId.Length > 0 ? row.ActionOrderId : row.PositionId;
                _state.ModifyProtection(row.PositionId, orderID, stopLoss, takeProfit, "");
                // If the submit left no action in flight for the row, the state's notice becomes
                // the error; a null notice counts as success.
                if (!_state.RowActionInFlight(row.PositionId)) error = _state.Notice;
            }
        }
        else return;
        if (error is not null) { _protectionError!.Text = error; return; }
        // The confirmed price is stamped now, so ReconcileCommitted can drop it after two idle
        // seconds if the snapshot never shows it.
        _committed[draft.LineId] = (draft.Price, DateTime.UtcNow);
        ClearProtectionDraft();
        Refresh();
    }

    /// <summary>A moved pending trigger is checked against the live quote before the order is edited.</summary>
    private string? PendingTriggerError(PendingRow order, string trigger)
    {
        // Without a quote, or while market submissions are blocked by price, the move is refused
        // with this message.
        if (_state.ChartQuote(order.Symbol) is not { } quote || _state.MarketSubmissionBlockedByPrice(order.Symbol)) return "Wait for a live price before moving this order.";
        return ChartPendingOrderPlacement.MoveError(order.TypeLabel, trigger, quote.Bid, quote.Ask);
    }
    private static string PendingLevel(string value) =>
        value == "—" || DecimalStringOrder.Compare(value, "0") == 0 ? "" : value;

    /// <summary>The selected symbol's price precision, or five decimals while it is unknown.</summary>
    private int PrecisionForSymbol()
        => _state.SelectedSymbolId is { } id && _state.SymbolPricePrecision(id) is { } precision
            ? precision : 5;

    /// <summary>Formats a price at the selected symbol's precision.</summary>
    private string FormatForSymbol(double price) => ChartSeriesMapping.FormatPrice(price, PrecisionForSymbol());

    private static string EmptyIfUnavailable(string value) => value is "—" ? "" : value;

    private sealed class LaneGrid : Grid
    {
        /// <summary>
        /// The cursor is fixed when the lane is created; the spec's draggable flag is not read
        /// again afterwards.
        /// </summary>
        public LaneGrid(bool draggable) =>
            ProtectedCursor = InputSystemCursor.Create(draggable ? InputSystemCursorShape.SizeNorthSouth : InputSystemCursorShape.Arrow);
    }
}
