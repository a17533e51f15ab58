/*
 * Lets the user place, drag, recolor, annotate and delete drawings on a Canvas laid over the
 * chart, and keeps them per symbol in a ChartDrawingStore. Pointer input runs through Begin, Move
 * and End. Screen points are captured on the UI thread, turned into time/price anchors on the
 * chart engine's worker through `_chart.Enqueue`, and posted back to the UI thread to be stored or
 * added to the draft. A 66 ms timer drives Refresh, which projects stored anchors back to screen
 * points on the worker; Render then rebuilds every child of the canvas. `_generation`, bumped by
 * SetTool, Reset and Dispose, makes stale worker results drop out, and `_revision` decides when a
 * held preview may be released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using JalroLia.State;
using Windows.Foundation;
using Windows.UI.Core;

namespace JalroLia;

internal sealed class ChartDrawingOverlay : IDisposable
{
    /// <summary>
    /// Stores the dependencies, creates a store from null when none is given, and starts a
    /// repeating timer on the canvas's dispatcher queue. The timer calls Refresh about 15 times a
    /// second until Dispose stops it.
    /// </summary>
    internal ChartDrawingOverlay(Canvas canvas, ChartHost chart, Func<float> scale,
        Func<IReadOnlyList<SmoothedCandle>> candles, ChartDrawingStore? store = null)
    {
        _scale = scale;
        _canvas = canvas;
        _chart = chart;
        _candles = candles;
        _store = store ?? new ChartDrawingStore(null);
        _timer = canvas.DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(66);
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    /// <summary>
    /// Everything a projection depends on. Record equality compares each member, so Refresh can
    /// reuse `_lastResult` while the engine view, canvas size, visible price range, candle list and
    /// last candle all compare equal.
    /// </summary>
    private sealed record ProjectionView(uint Generation, double Right, double Spacing, double Width,
        double Height, double Top, double Bottom, IReadOnlyList<SmoothedCandle> Candles,
        SmoothedCandle Last);
    private ProjectionView? _lastView;
    private ChartDrawing[] _lastDrawings = [];
    private ProjectedDrawing[] _lastResult = [];
    /// <summary>
    /// The theme of the last render, so a light/dark switch triggers a re-render even when no
    /// geometry changed.
    /// </summary>
    private ElementTheme _renderTheme;

    internal ChartDrawingTool Tool { get; private set; }
    /// <summary>
    /// Raised when a tool drops back to Crosshair, from RightClick or from Finish.
    /// </summary>
    internal event Action? ToolEnded;
    /// <summary>
    /// Raised only when Begin accepts a press.
    /// </summary>
    internal event Action? InteractionStarted;
    /// <summary>
    /// The store's own list for the current symbol when one exists, otherwise an empty array;
    /// callers must not assume they can add to it.
    /// </summary>
    internal IReadOnlyList<ChartDrawing> Drawings => _symbol != null &&
        _store.BySymbol.TryGetValue(_symbol, out var drawings) ? drawings : [];

    /// <summary>
    /// Switching tools discards the draft, the stroke, the staged points, the held preview and all
    /// selection and edit state. Bumping `_generation` makes any End callback or projection still
    /// in flight drop its result.
    /// </summary>
    internal void SetTool(ChartDrawingTool tool)
    {
        // Re-selecting Crosshair with nothing drafted returns early, so the generation is not
        // bumped and a pending projection is not thrown away.
        if (Tool == tool && tool == ChartDrawingTool.Crosshair && _draft.Count == 0) return;
        Tool = tool;
        _generation++;
        _draft.Clear();
        _stroke.Clear();
        _stagedPoints = [];
        _held = null;
        _selected = null; _edit = null; _pointerStart = null;
        RenderLive();
        Refresh();
    }
    /// <summary>
    /// Used when the chart switches symbol; it clears the projection and the canvas directly
    /// instead of waiting for a Refresh.
    /// </summary>
    internal void Reset(string? symbol)
    {
        // Bumped here as well as in SetTool, because SetTool returns early when the tool is
        // already Crosshair with an empty draft.
        _generation++;
        _symbol = symbol;
        _projected = [];
        _pointer = null;
        _held = null;
        _selected = null; _edit = null; _pointerStart = null;
        _canvas.Children.Clear();
        // A placement or drag in progress never carries over to a fresh symbol.
        SetTool(ChartDrawingTool.Crosshair);
    }

    // Pressing in the plot area begins a point (or, with no tool, a body/handle drag).
    internal bool Begin(Point point)
    {
        // Rejects presses with no symbol, presses in the price-axis strip right of PlotWidth, and
        // presses on a chart with no candles. A false return leaves the gesture to the chart.
        var candles = _candles();
        if (_symbol == null || point.X > PlotWidth || candles.Count == 0) return false;
        // In Crosshair mode a press only starts an edit when it lands on a drawing, giving either
        // an anchor index or -1 for its body. A press on empty chart clears the selection and
        // returns false.
        if (Tool == ChartDrawingTool.Crosshair)
        {
            _edit = HitDrawing(point);
            _selected = _edit?.Drawing.Id;
            if (_edit is null) return false;
        }
        // `_pointerStart` marks a gesture in progress until End or CancelPointer clears it.
        _pointerStart = _pointer = point;
        InteractionStarted?.Invoke();
        // Stroke tools start a fresh point list at the press point.
        if (ChartDrawingCatalog.IsStroke(Tool)) { _stroke.Clear(); _stroke.Add(point); }
        RenderLive();
        return true;
    }

    internal void Move(Point point)
    {
        _pointer = point;
        // While a stroke is pressed, a point is added only when it is at least 2 px from the
        // previous one. The list is capped at 2047 points, so adding the release point in End
        // gives at most 2048.
        if (_pointerStart != null && ChartDrawingCatalog.IsStroke(Tool))
        {
            var stroke = _stroke;
            if (stroke.Count > 0 && stroke.Count < 2_047 && Distance(stroke[^1], point) >= 2)
                _stroke.Add(point);
        }
        // Repaints only when something moving is shown: a press, a draft, or a tool hovering.
        if (IsLive) RenderLive();
    }

    /// <summary>
    /// Clears only the hover pointer, so the hint caption and rubber-band preview disappear.
    /// `_pointerStart` is kept. Crosshair mode draws neither, so it skips the repaint.
    /// </summary>
    internal void Leave()
    {
        if (_pointerStart == null && _pointer == null) return;
        _pointer = null;
        if (Tool != ChartDrawingTool.Crosshair) RenderLive();
    }

    // Abandons any in-flight pointer gesture without committing anything.
    internal void CancelPointer()
    {
        // The draft and the active tool survive, so a multi-point placement can continue after a
        // cancelled gesture.
        _stroke.Clear();
        _pointer = _pointerStart = null;
        _edit = null;
        _held = null;
        RenderLive();
        Refresh();
    }

    /// <summary>
    /// True while pressed, while a draft has anchors, or while a tool is hovering over the canvas.
    /// </summary>
    private bool IsLive => _pointerStart != null || _draft.Count > 0 || (_pointer != null &&
        Tool != ChartDrawingTool.Crosshair);
    /// <summary>
    /// Holding Control turns off straightening, so points follow the pointer exactly.
    /// </summary>
    private static bool FreeHand => (InputKeyboardSource.GetKeyStateForCurrentThread(
        Windows.System.VirtualKey.Control) & CoreVirtualKeyStates.Down) != 0;

    /// <summary>
    /// Snaps the moving point relative to its partner and also returns the snap kind. End reapplies
    /// that snap to the resolved anchor, so the stored drawing matches what was shown.
    /// </summary>
    private static (Point Point, ChartLineSnap Snap) Straight(Point partner, Point moving)
    {
        if (FreeHand) return (moving, ChartLineSnap.None);
        var (x, y, snap) = ChartDrawingCoordinates.Straighten(partner.X, partner.Y, moving.X, moving.Y);
        return (new Point(x, y), snap);
    }

    // Releasing commits; anchors are resolved on the engine worker and stored back on the UI thread.
    internal bool End(Point point)
    {
        // Only a gesture that Begin accepted can end here; everything after this point clears the
        // press state first.
        if (_pointerStart is not { } start || _symbol is null) return false;
        _pointerStart = null;
        var editingBefore = _edit;
        _edit = null;
        // 3 px separates a click from a drag; EditedPoints and Preview use the same threshold.
        var dragged = Distance(start, point) >= 3;
        // A plain click on a drawing only selects it.
        if (Tool == ChartDrawingTool.Crosshair && !dragged) { RenderLive(); return true; }

        // Everything the engine callback needs is read here on the UI thread, so the worker uses a
        // snapshot of the tool, sizes and scale taken at release time.
        var candles = _candles();
        var generation = _generation; var tool = Tool;
        var plotWidth = PlotWidth; var height = (float)_canvas.ActualHeight; var scale = _scale();
        var count = ChartDrawingCoordinates.AnchorCount(tool);
        var stroke = ChartDrawingCatalog.IsStroke(tool); var path = ChartDrawingCatalog.IsPath(tool);
        // The stroke includes the release point.
        Point[] strokePoints = stroke && _stroke.Count > 0
            ? [.. _stroke, point] : Array.Empty<Point>();
        _stroke.Clear();
        // A stroke click that leaves fewer than 3 points is dropped. For example, pressing and
        // releasing in place gives [start, point], which is 2 points. A drag of 3 px or more with
        // 2 points is kept.
        if (stroke && !dragged && strokePoints.Length < 3) { RenderLive(); return true; }
        // Dragging out the first point of a multi-point tool places both of its ends at once.
        var draggedOut = editingBefore is null && !stroke && dragged && _draft.Count == 0 && count > 1;
        // Generated before the worker runs, so the held preview and the finished drawing share one
        // id. Render then swaps the preview for the stored drawing as soon as it is projected.
        var id = Guid.NewGuid();
        var end = point; var snap = ChartLineSnap.None; ChartDrawingAnchor? partnerAnchor = null;

        if (editingBefore is { } editing)
        {
            // The edited drawing's current screen points, or an empty array when it is not in the
            // latest projection.
            var shown = _projected.FirstOrDefault(projected => projected.Drawing.Id == editing.Drawing.Id)?.Points ?? [];
            // When the dragged anchor has a straightening partner, the release is snapped against
            // the partner's shown point. The partner's stored anchor is kept so the snap can be
            // repeated in time/price terms.
            if (editing.Anchor >= 0 && ChartDrawingCoordinates.StraightenPartner(editing.Drawing.Tool, editing.Anchor)
                is { } moving && moving < shown.Length)
            {
                (end, snap) = Straight(shown[moving], point);
                partnerAnchor = editing.Drawing.Anchors[moving];
            }
            var resize = EditedPoints(shown, editing, start, point);
            // Keeps the edited shape on screen after release until a projection taken after the
            // StoreDrawing revision arrives, so the drawing does not jump back to its old place in
            // between.
            if (resize != null) _held = new Held(editing.Drawing.Id, editing.Drawing.Tool, resize, _revision);
        }
        else if (Tool != ChartDrawingTool.Crosshair)
        {
            // The count of anchors placed so far, counting the press point when the first anchor
            // is dragged out. For example, with a Trendline (2 anchors) and an empty draft,
            // dragging from (100,50) to (180,90) gives existing = 1 and places both ends in one
            // gesture.
            var existing = _draft.Count + (draggedOut ? 1 : 0);
            if (ChartDrawingCoordinates.StraightenPartner(tool, existing) is { } partner)
            {
                // The partner must already be placed and have a staged screen point. Otherwise a
                // dragged-out first segment snaps against its own press point.
                if (partner < _draft.Count && partner < _stagedPoints.Length)
                {
                    (end, snap) = Straight(_stagedPoints[partner], point);
                    partnerAnchor = _draft[partner];
                }
                else if (draggedOut)
                {
                    (end, snap) = Straight(start, point);
                }
            }
            // The screen points the shape will have once this anchor lands.
            var finalPoints = draggedOut ? new[] { start, end }
                : [.. _stagedPoints.Take(_draft.Count), end];
            // A preview is held only when this release completes a fixed-count tool. For a
            // Trendline with one drafted anchor: existing = 1, 1 + 1 ≥ 2, and finalPoints has 2
            // points.
            if (!path && existing + 1 >= count && finalPoints.Length == count)
                _held = new Held(id, tool, finalPoints, _revision);
        }

        RenderLive();
        // The conversion to anchors runs on the engine worker; the result is applied in a second
        // hop back to the canvas's dispatcher queue.
        _chart.Enqueue(engine =>
        {
            var right = ChartEngineInterop.mfx_engine_right_index(engine);
            // Bar spacing is divided by the display scale so it is measured in the same units as
            // the canvas points.
            var spacing = ChartEngineInterop.mfx_engine_bar_spacing(engine) / scale;
            ChartDrawingAnchor? AnchorAt(Point position)
            {
                if (!double.IsFinite(spacing) || spacing <= 0 || height <= 0) return null;
                // The pixel distance from the plot's right edge is converted to bars back from the
                // right index. With plotWidth 800, right 500, spacing 8 and x 760: 500 − 40/8 =
                // 495. Points outside the plot are clamped to its edges first.
                var bar = right - (plotWidth - Math.Clamp(position.X, 0, plotWidth)) / spacing;
                // The y coordinate is clamped to the canvas height before the engine turns it into
                // a price.
                var price = ChartEngineInterop.mfx_engine_y_to_price_h(engine,
                    (float)Math.Clamp(position.Y, 0, height), height);
                // Null unless the fractional bar maps to a candle time and the price is finite and
                // positive.
                return ChartDrawingCoordinates.BarTime(candles, bar) is { } time && double.IsFinite(price)
                    && price > 0 ? new ChartDrawingAnchor(time, price) : null;
            }
            var first = AnchorAt(start);
            var final = AnchorAt(end);
            // Stroke points that cannot be resolved are filtered out rather than failing the whole
            // stroke.
            var ink = strokePoints.Select(AnchorAt).OfType<ChartDrawingAnchor>().ToArray();
            _canvas.DispatcherQueue.TryEnqueue(() =>
            {
                // The result is discarded when the symbol or tool changed during the round trip,
                // or when the release point had no anchor. The held preview is cleared and the
                // canvas repainted.
                if (generation != _generation || tool != Tool || final is not { } anchor) { _held = null; RenderLive(); return; }
                // Reapplies the screen-space snap to the resolved anchor, using the partner anchor
                // when there is one and otherwise the press anchor.
                if ((partnerAnchor ?? first) is { } partner) anchor = ChartDrawingCoordinates.Straightened(anchor, partner, snap);
                var edited = false;
                if (editingBefore is { } editing && first is { } startAnchor)
                {
                    // A viewport-pinned drawing moves by the drag as a fraction of the plot,
                    // clamped to 0..1, and keeps a single anchor. For example, X 0.5 dragged +80
                    // px on an 800 px plot gives 0.6.
                    if (editing.Drawing.Viewport is { } pinned)
                        StoreDrawing(editing.Drawing with
                        {
                            Viewport = new DrawingViewportPoint(
                                Math.Clamp(pinned.X + (point.X - start.X) / plotWidth, 0, 1),
                                Math.Clamp(pinned.Y + (point.Y - start.Y) / height, 0, 1)),
                            Anchors = [anchor]
                        });
                    else
                        EditDrawing(editing, startAnchor, anchor);
                    edited = true;
                }
                else if (editingBefore == null && Tool != ChartDrawingTool.Crosshair)
                {
                    // A stroke needs at least two resolved points to be kept.
                    if (stroke)
                    {
                        if (ink.Length >= 2) { Finish(new ChartDrawing(id, tool, ink)); edited = true; }
                    }
                    else
                    {
                        // A dragged-out first segment adds the press anchor before the release
                        // anchor.
                        if (draggedOut && first is { } from) _draft.Add(from);
                        _draft.Add(anchor);
                        // Fixed-count tools complete when enough anchors are drafted. Path tools
                        // complete only at the 2048-anchor cap, or through RightClick.
                        if ((!path && _draft.Count >= count) || _draft.Count == 2_048)
                        {
                            // Viewport-pinned tools also record the release position as a fraction
                            // of the plot size.
                            var drawing = new ChartDrawing(id, tool, _draft.ToArray())
                            {
                                Viewport = ChartDrawingCatalog.IsViewportPinned(tool)
                                    ? new DrawingViewportPoint(Math.Clamp(end.X / plotWidth, 0, 1),
                                        Math.Clamp(end.Y / height, 0, 1))
                                    : null
                            };
                            Finish(drawing); edited = true;
                        }
                    }
                }
                // When nothing was committed, the held preview must not outlive this callback.
                if (!edited) _held = null;
                // Reprojects so the stored drawing, or the new draft point, appears.
                Refresh();
            });
        });
        return true;
    }

    /// <summary>
    /// The screen-space shape of an edit in progress, or null when nothing is shown, the anchor
    /// index is out of range, or the pointer has moved less than 3 px.
    /// </summary>
    private static Point[]? EditedPoints(Point[] shown, (ChartDrawing Drawing, int Anchor) edit, Point start, Point now)
    {
        if (shown.Length == 0 || edit.Anchor >= shown.Length || Distance(start, now) < 3) return null;
        var edited = shown.ToArray();
        // Dragging an anchor moves only that point, snapped against its partner when there is one.
        if (edit.Anchor >= 0)
        {
            edited[edit.Anchor] = ChartDrawingCoordinates.StraightenPartner(edit.Drawing.Tool,
                edit.Anchor) is { } moving && moving < edited.Length
                ? Straight(edited[moving], now).Point : now;
        }
        else
        {
            // A body drag translates every point by the pointer offset, except that HorizontalRay
            // leaves its first two points alone, as EditDrawing does with anchors.
            for (var index = edit.Drawing.Tool == ChartDrawingTool.HorizontalRay ? 2 : 0;
                index < edited.Length; index++)
                edited[index] = new(edited[index].X + now.X - start.X, edited[index].Y + now.Y - start.Y);
        }
        return edited;
    }

    // While a tool is active, right-clicking finishes an in-progress path or exits the tool. On a
    // drawing it opens that drawing's own menu without reaching the chart's region menu.
    internal bool RightClick(Point point, FrameworkElement anchor)
    {
        // With a tool active, a right-click always returns true, so the chart's own menu never
        // opens.
        if (Tool != ChartDrawingTool.Crosshair)
        {
            // A path with at least two drafted vertices is finished as-is; Finish itself returns
            // to Crosshair and raises ToolEnded.
            if (ChartDrawingCatalog.IsPath(Tool) && _draft.Count >= 2)
            {
                Finish(new ChartDrawing(Guid.NewGuid(), Tool, [.. _draft]));
                Refresh(); return true;
            }
            SetTool(ChartDrawingTool.Crosshair);
            ToolEnded?.Invoke();
            return true;
        }
        // Returning false over empty chart leaves the right-click to the chart's region menu.
        if (HitDrawing(point) is not { } hit) return false;
        _selected = hit.Drawing.Id;
        RenderLive();
        var menu = new MenuFlyout();
        if (ChartDrawingCatalog.IsAnnotation(hit.Drawing.Tool))
        {
            menu.Items.Add(ChartMenu.Action("Edit text…", "pencil", () => _ = EditTextAsync(hit.Drawing, false), true));
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        // One toggle per palette colour, checked when it equals the drawing's current colour
        // string.
        foreach (var (name, hex) in ChartDrawingPalette.Colors)
        {
            var item = new ToggleMenuFlyoutItem { Text = name, IsChecked = hit.Drawing.Color == hex };
            item.Icon = new FontIcon { Glyph = "●", FontFamily = new("Segoe UI"), FontSize = 14,
                Foreground = ColorBrush(hex) };
            item.Click += (_, _) => SetColor(hit.Drawing.Id, hex);
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(ChartMenu.Action("Delete", "trash", () => DeleteDrawing(hit.Drawing.Id), true));
        // Opens at the click position, measured relative to the element passed in as `anchor`.
        menu.ShowAt(anchor, new FlyoutShowOptions { Position = point });
        return true;
    }

    /// <summary>
    /// Does nothing when the id is not among the current symbol's drawings.
    /// </summary>
    internal void SetColor(Guid id, string hex)
    {
        if (Drawings.FirstOrDefault(drawing => drawing.Id == id) is { } selected)
        {
            StoreDrawing(selected with { Color = hex });
            RenderLive();
        }
    }

    /// <summary>
    /// A parsed hex becomes an opaque brush; anything that does not parse falls back to the theme's
    /// MxDrawing brush.
    /// </summary>
    private static Brush ColorBrush(string hex) => ChartDrawingPalette.Parse(hex) is (var red, var green, var blue)
        ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, red, green, blue))
        : (Brush)Application.Current.Resources["MxDrawing"];

    /// <summary>
    /// Saves, bumps the revision and refreshes only when at least one drawing with that id was
    /// removed.
    /// </summary>
    internal void DeleteDrawing(Guid id)
    {
        if (_symbol != null && _store.BySymbol.TryGetValue(_symbol, out var drawings)
            && drawings.RemoveAll(drawing => drawing.Id == id) > 0)
        {
            _revision++;
            _selected = null;
            _store.Save();
            Refresh();
        }
    }
    /// <summary>The id of the drawing under the point, topmost first; null over empty chart.</summary>
    internal Guid? DrawingAt(Point point) => HitDrawing(point)?.Drawing.Id;

    /// <summary>Whether a click here belongs to the overlay: a tool is active or a drawing is hit.</summary>
    internal bool UsesPoint(Point point) => Tool != ChartDrawingTool.Crosshair || DrawingAt(point) is not null;

    /// <summary>
    /// Returns true whenever a selection exists, whether or not the delete found it.
    /// </summary>
    internal bool DeleteSelected()
    {
        if (_selected is not { } id) return false;
        DeleteDrawing(id);
        return true;
    }

    /// <summary>
    /// Anchor edits replace one anchor with the resolved end anchor. Body drags shift every anchor
    /// by the time and price difference between the press and release anchors. For example, start
    /// (t 1000, 50) to end (t 1600, 52) adds 600 to each time and 2 to each price.
    /// </summary>
    private void EditDrawing((ChartDrawing Drawing, int Anchor) edit, ChartDrawingAnchor start, ChartDrawingAnchor end)
    {
        var anchors = edit.Drawing.Anchors.ToArray();
        if (edit.Anchor >= 0) anchors[edit.Anchor] = end;
        else
        {
            var time = end.Time - start.Time;
            var price = end.Price - start.Price;
            for (var index = edit.Drawing.Tool == ChartDrawingTool.HorizontalRay ? 2 : 0;
                index < anchors.Length; index++)
                anchors[index] = new ChartDrawingAnchor(anchors[index].Time + time, anchors[index].Price + price);
        }
        StoreDrawing(edit.Drawing with { Anchors = anchors });
    }

    /// <summary>
    /// Upserts by id into the current symbol's list, creating the list on first use, then saves.
    /// Without a symbol nothing is stored.
    /// </summary>
    private void StoreDrawing(ChartDrawing drawing)
    {
        if (_symbol == null) return;
        // Position tools keep their target and stop on opposite sides of the entry price.
        if (drawing.Tool is ChartDrawingTool.LongPosition or ChartDrawingTool.ShortPosition)
        {
            // Indexes 0 to 2 are read, so position tools need three anchors. For a long position
            // with entry 100, target 95 and stop 105, the target becomes 100 + 5 = 105 and the
            // stop 100 − 5 = 95.
            var anchors = drawing.Anchors.ToArray();
            var entry = anchors[0].Price;
            var direction = drawing.Tool == ChartDrawingTool.LongPosition ? 1 : -1;
            anchors[1] = anchors[1] with { Price = entry + direction * Math.Abs(anchors[1].Price - entry) };
            anchors[2] = anchors[2] with { Price = entry - direction * Math.Abs(anchors[2].Price - entry) };
            drawing = drawing with { Anchors = anchors };
        }
        if (!_store.BySymbol.TryGetValue(_symbol, out var drawings))
        {
            drawings = [];
            _store.BySymbol.Add(_symbol, drawings);
        }
        var index = drawings.FindIndex(existing => existing.Id == drawing.Id);
        if (index < 0) drawings.Add(drawing);
        else drawings[index] = drawing;
        // The revision bump lets Refresh release held previews created before this store, and the
        // stored drawing becomes the selection.
        _revision++;
        _selected = drawing.Id;
        _store.Save();
    }

    /// <summary>
    /// Canvas width less the 64 px price-axis strip, never negative.
    /// </summary>
    private double PlotWidth => Math.Max(0, _canvas.ActualWidth - AxisWidth);

    /// <summary>
    /// Throttled projection of stored drawings and the draft, scheduled from the timer, edits and
    /// deletes.
    /// </summary>
    private void Refresh()
    {
        var candles = _candles();
        // With no candles, or nothing at all to show, everything is cleared synchronously with no
        // engine round trip.
        if (candles.Count == 0 || (Drawings.Count == 0 && _draft.Count == 0 && !IsLive && _held is null))
        {
            _projected = [];
            _stagedPoints = [];
            _canvas.Children.Clear();
            return;
        }
        // Skips while one projection is still pending or while the canvas has no size; the next
        // timer tick retries.
        if (_projectionPending || PlotWidth <= 0 || _canvas.ActualHeight <= 0) return;
        _projectionPending = true;
        var generation = _generation;
        var revision = _revision;
        // Snapshots, so the worker never enumerates the live lists.
        var source = Drawings.ToArray();
        var draft = _draft.ToArray();
        var width = PlotWidth;
        var height = (float)_canvas.ActualHeight;
        var scale = _scale();
        _chart.Enqueue(engine =>
        {
            double right = ChartEngineInterop.mfx_engine_right_index(engine);
            double spacing = ChartEngineInterop.mfx_engine_bar_spacing(engine) / scale;
            // The inverse of AnchorAt in End. With width 800, right 500 and spacing 8, bar 495
            // gives x 760.
            double BarX(double bar) => width - (right - bar) * spacing;
            double PriceY(double price) => ChartEngineInterop.mfx_engine_price_to_y_h(engine, price, height);
            // Any anchor whose time has no bar, or whose y is not finite, makes the whole drawing
            // project to no points. Segments then yields nothing and HitDrawing cannot grab it.
            Point[] Project(ChartDrawingAnchor[] anchors)
            {
                var points = new Point[anchors.Length];
                for (var index = 0; index < points.Length; index++)
                {
                    var x = ChartDrawingCoordinates.BarIndex(candles, anchors[index].Time) is { } bar
                        ? width - (right - bar) * spacing : double.NaN;
                    var y = ChartEngineInterop.mfx_engine_price_to_y_h(engine, anchors[index].Price, height);
                    if (!double.IsFinite(x) || !double.IsFinite(y)) return [];
                    points[index] = new Point(x, y);
                }
                return points;
            }
            var view = new ProjectionView(generation, right, spacing, width, height,
                ChartEngineInterop.mfx_engine_y_to_price_h(engine, 0, height),
                ChartEngineInterop.mfx_engine_y_to_price_h(engine, height, height), candles, candles[^1]);
            // Projections are reused when the view and every drawing record compare equal; the
            // draft is projected every time.
            if (view != _lastView || !_lastDrawings.SequenceEqual(source))
            {
                _lastView = view;
                _lastDrawings = source;
                _lastResult = source.Select(drawing => new ProjectedDrawing(drawing,
                    drawing.Viewport is { } pinned
                        ? new[] { new Point(pinned.X * width, pinned.Y * height) }
                        : Project(drawing.Anchors),
                    DrawingArtwork.UsesSeries(drawing.Tool)
                        ? DrawingArtwork.FromSeries(drawing, candles, BarX, PriceY, width, spacing)
                        : null)).ToArray();
            }
            var result = _lastResult;
            var staged = Project(draft);
            _canvas.DispatcherQueue.TryEnqueue(() =>
            {
                // Cleared even for a stale result, so the next tick can schedule a new projection.
                _projectionPending = false;
                if (generation != _generation) return;
                // A repaint is needed for a new result array, changed staged points, a held
                // preview still showing, or a theme change.
                var changed = _projected != result || !_stagedPoints.SequenceEqual(staged) || _held != null
                    || _renderTheme != _canvas.ActualTheme;
                _projected = result;
                // A held preview is released once this projection was captured after a later
                // store, so the stored drawing is what now appears.
                if (_held is { } held && revision > held.Since) _held = null;
                if (changed)
                {
                    _renderTheme = _canvas.ActualTheme;
                    Render(staged, width, height);
                }
            });
        });
    }

    /// <summary>
    /// An immediate repaint from the last staged points and the current size, with no engine work;
    /// used for pointer feedback between projections.
    /// </summary>
    private void RenderLive() => Render(_stagedPoints, PlotWidth, _canvas.ActualHeight);

    internal IReadOnlyList<(double, double, double, double, bool)> LinesForTests =>
        _canvas.Children.OfType<Line>().Select(line => (line.X1, line.Y1, line.X2, line.Y2,
            line.StrokeDashArray is { Count: > 0 })).ToList();

    /// <summary>
    /// Rebuilds every canvas child in this order: stored drawings, a pending held shape, the live
    /// stroke or preview, and the hint caption. Caption bounds are recorded for hit testing as it
    /// goes.
    /// </summary>
    private void Render(Point[] staged, double width, double height)
    {
        _stagedPoints = staged;
        _canvas.Children.Clear();
        _captionBounds.Clear();
        _renderedId = null;
        if (width <= 0 || height <= 0) return;
        // Clipping to the plot keeps drawings off the price-axis strip.
        _canvas.Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, height) };
        var brush = (Brush)Application.Current.Resources["MxDrawing"];
        var heldShown = false;
        foreach (var projected in _projected)
        {
            var selected = _selected == projected.Drawing.Id;
            var points = projected.Points;
            // During an edit drag the drawing follows the pointer; otherwise a held shape with the
            // same id replaces its projected points.
            if (_edit is { } edit && edit.Drawing.Id == projected.Drawing.Id && _pointerStart is { } start
                && _pointer is { } now && EditedPoints(points, edit, start, now) is { } edited)
                points = edited;
            else if (_held is { } held && held.Id == projected.Drawing.Id)
            {
                points = held.Points;
                heldShown = true;
            }
            var color = projected.Drawing.Color == null ? brush : ColorBrush(projected.Drawing.Color);
            // Lets DrawCaption file caption rectangles under this drawing for HitArtwork.
            _renderedId = projected.Drawing.Id;
            DrawShape(projected.Drawing.Tool, points, color, selected, false, width, height,
                projected.Drawing, projected.Data);
            if (selected)
                foreach (var handle in Handles(projected.Drawing.Tool, points)) AddHandle(handle, color);
        }
        _renderedId = null;
        // A held shape for a drawing not yet in the store, which happens right after placing a new
        // one, is drawn on its own with handles.
        if (_held is { } pending && !heldShown)
        {
            DrawShape(pending.Tool, pending.Points, brush, true, false, width, height);
            foreach (var handle in pending.Points) AddHandle(handle, brush);
        }
        // Priority is a live freehand stroke, then a rubber-band preview with handles on its
        // placed points, then bare handles on the staged points.
        if (ChartDrawingCatalog.IsStroke(Tool) && _stroke.Count > 0)
            DrawShape(Tool, _stroke.ToArray(), brush, false, false, width, height);
        else if (Preview(staged, width) is { } preview)
        {
            for (var index = 0; index < preview.Placed; index++) AddHandle(preview.Points[index], brush);
            DrawShape(preview.Tool, preview.Points, brush, false, true, width, height);
        }
        else
        {
            foreach (var handle in staged) AddHandle(handle, brush);
        }
        // The hint appears only while a tool hovers inside the plot.
        if (Tool != ChartDrawingTool.Crosshair && _pointer is { } pointer && pointer.X <= width && pointer.X >= 0)
        {
            // Labels are a space-separated list indexed by the staged count, clamped to the last
            // entry. With 3 anchors and 1 staged, the numeric form reads "Place point 2 of 3".
            var info = ChartDrawingCatalog.Find(Tool);
            var hint = ChartDrawingCatalog.IsStroke(Tool) ? "Drag to draw"
                : ChartDrawingCatalog.IsPath(Tool) ? "Click vertices · right-click to finish"
                : info.Labels is { } labels
                    ? "Place " + labels.Split(' ')[Math.Min(staged.Length, info.Anchors - 1)]
                    : $"Place point {Math.Min(staged.Length + 1, info.Anchors)} of {info.Anchors}";
            // Offset from the pointer and clamped so a box of about 170×24 stays inside the plot.
            DrawCaption(new DrawingCaption(new Point(Math.Clamp(pointer.X + 12, 0, Math.Max(0, width - 170)),
                Math.Clamp(pointer.Y + 18, 0, Math.Max(0, height - 24))), hint, true, false, false), brush);
        }
    }

    /// <summary>
    /// Returns the preview points ending at the pointer, the tool to draw them as, and how many of
    /// them are already placed.
    /// </summary>
    private (Point[] Points, ChartDrawingTool Tool, int Placed)? Preview(Point[] staged, double width)
    {
        if (Tool == ChartDrawingTool.Crosshair || _edit.HasValue || _pointer is not { } pointer || pointer.X > width)
            return null;
        var count = ChartDrawingCoordinates.AnchorCount(Tool);
        Point[] placed;
        // Uses staged draft points; otherwise the press point while the first anchor is being
        // dragged out; otherwise, for single-anchor tools, the pointer alone.
        if (staged.Length != 0) placed = staged;
        else if (count > 1 && _draft.Count == 0 && _pointerStart is { } start && Distance(start, pointer) >= 3)
            placed = [start];
        else if (count == 1) placed = [];
        else return null;
        var points = placed.Append(pointer).ToArray();
        var last = points.Length - 1;
        // The pointer end is straightened against its partner exactly as End will straighten it.
        if (ChartDrawingCoordinates.StraightenPartner(Tool, last) is { } partner && partner < last)
            points[last] = Straight(points[partner], pointer).Point;
        // A Channel with fewer than three points is previewed as its first trendline.
        var tool = Tool == ChartDrawingTool.Channel && points.Length < 3 ? ChartDrawingTool.Trendline : Tool;
        return (points, tool, placed.Length);
    }

    private void DrawShape(ChartDrawingTool tool, Point[] points, Brush brush, bool selected, bool dashed,
        double width, double height, ChartDrawing? drawing = null, DrawingArtwork? data = null)
    {
        // Tools declared after `Fibonacci` are drawn as artwork, and earlier ones as
        // segments. `HitDrawing` relies on the same enum order.
        if (tool > ChartDrawingTool.Fibonacci)
        {
            // Tools from Brush to Highlighter in enum order never get a dashed preview.
            var dashedArt = dashed && !(tool >= ChartDrawingTool.Brush && tool <= ChartDrawingTool.Highlighter);
            // Labels are spread apart only for tools whose catalog entry has labels.
            DrawArtwork(DrawingArtwork.Make(tool, points, width, height, drawing, data), brush, dashedArt,
                ChartDrawingCatalog.Find(tool)?.Labels != null);
            return;
        }
        foreach (var (from, to, label) in Segments(tool, points, width, height))
        {
            AddLine(from, to, brush, selected, dashed);
            if (label != null)
            {
                var text = new TextBlock { Text = label, FontSize = 10, Foreground = brush };
                Canvas.SetLeft(text, Math.Max(0, to.X - 30));
                Canvas.SetTop(text, to.Y - 14);
                _canvas.Children.Add(text);
            }
        }
    }

    private void AddLine(Point from, Point to, Brush brush, bool selected, bool dashed)
    {
        // Axis-aligned lines are moved to pixel centres so 1 px strokes stay sharp; for example,
        // 120.3 becomes 120.5.
        static double Crisp(double value) => Math.Floor(value) + .5;
        var horizontal = from.Y == to.Y;
        var vertical = from.X == to.X;
        var line = new Line
        {
            X1 = vertical ? Crisp(from.X) : from.X, Y1 = horizontal ? Crisp(from.Y) : from.Y,
            X2 = vertical ? Crisp(to.X) : to.X, Y2 = horizontal ? Crisp(to.Y) : to.Y,
            Stroke = brush, StrokeThickness = 1
        };
        if (dashed) line.StrokeDashArray = [4, 3];
        _canvas.Children.Add(line);
    }

    private void AddHandle(Point anchor, Brush brush)
    {
        // A 7 px dot centred on the anchor, outlined in the background colour.
        var handle = new Ellipse
        {
            Width = 7, Height = 7, Fill = brush,
            Stroke = (Brush)Application.Current.Resources["MxBackground"], StrokeThickness = 1
        };
        Canvas.SetLeft(handle, anchor.X - 3.5);
        Canvas.SetTop(handle, anchor.Y - 3.5);
        _canvas.Children.Add(handle);
    }

    /// <summary>
    /// Returns the drawing under the point and either the grabbed anchor index or -1 for its body.
    /// </summary>
    private (ChartDrawing Drawing, int Anchor)? HitDrawing(Point point)
    {
        // Drawings are walked in reverse, so the last one drawn, which is on top, wins.
        foreach (var projected in Enumerable.Reverse(_projected))
        {
            var points = projected.Points;
            // Anchors are tested before the body; stroke tools can only be grabbed by their two
            // ends.
            for (var index = 0; index < points.Length; index++)
                if ((!ChartDrawingCatalog.IsStroke(projected.Drawing.Tool) || index == 0 || index == points.Length - 1)
                    && Distance(point, points[index]) <= GrabRadius)
                    return (projected.Drawing, index);
            if (projected.Drawing.Tool > ChartDrawingTool.Fibonacci)
            {
                if (HitArtwork(projected, point)) return (projected.Drawing, -1);
                continue;
            }
            // Uses the distance to the nearest point of each segment. For the segment
            // (0,0)–(100,0) and the point (50,5): share 0.5, nearest point (50,0), distance 5 ≤ 7,
            // so it is a hit.
            foreach (var (from, to, _) in Segments(projected.Drawing.Tool, points, PlotWidth, _canvas.ActualHeight))
            {
                var dx = to.X - from.X; var dy = to.Y - from.Y;
                var len2 = dx * dx + dy * dy;
                var share = len2 > 0 ? Math.Clamp(((point.X - from.X) * dx + (point.Y - from.Y) * dy) / len2, 0, 1) : 0;
                if (Distance(point, new(from.X + dx * share, from.Y + dy * share)) <= GrabRadius)
                    return (projected.Drawing, -1);
            }
        }
        return null;
    }

    private static IEnumerable<(Point From, Point To, string? Label)> Segments(ChartDrawingTool tool, Point[] points,
        double width, double height)
    {
        // Yields nothing when there are too few points for the tool, so an unprojectable drawing
        // draws nothing.
        if (points.Length < ChartDrawingCoordinates.AnchorCount(tool) || points.Length == 0) yield break;
        var first = points[0];
        switch (tool)
        {
            // Horizontal and vertical lines span the full plot regardless of x or y.
            case ChartDrawingTool.HorizontalLine:
                yield return (new Point(0, first.Y), new Point(width, first.Y), null);
                yield break;
            case ChartDrawingTool.VerticalLine:
                yield return (new Point(first.X, 0), new Point(first.X, height), null);
                yield break;
            case ChartDrawingTool.Trendline:
            case ChartDrawingTool.Channel:
            case ChartDrawingTool.Fibonacci:
                var second = points[1];
                yield return (first, second, null);
                if (tool == ChartDrawingTool.Channel)
                {
                    var third = points[2];
                    // The channel's parallel line starts at the third point and is offset by the
                    // first-to-second vector.
                    yield return (third, new Point(second.X + third.X - first.X, second.Y + third.Y - first.Y), null);
                }
                if (tool == ChartDrawingTool.Fibonacci)
                {
                    foreach (var level in Fibonacci)
                    {
                        // Levels run from the second point (0) toward the first (1) and beyond.
                        // With first.Y 100, second.Y 300 and level .618: y = 300 − 200 × .618 =
                        // 176.4, labelled "61.8".
                        var y = second.Y + (first.Y - second.Y) * level;
                        yield return (new Point(Math.Min(first.X, second.X), y), new Point(Math.Max(first.X, second.X), y),
                            (level * 100).ToString("0.0", CultureInfo.InvariantCulture));
                    }
                }
                yield break;
        }
    }

    private static double Distance(Point left, Point right)
        => Math.Sqrt(Math.Pow(left.X - right.X, 2) + Math.Pow(left.Y - right.Y, 2));

    /// <summary>
    /// Clearing the symbol and bumping the generation make any late worker callbacks drop their
    /// results; stopping the timer ends the refresh loop.
    /// </summary>
    public void Dispose()
    {
        _generation++;
        _symbol = null;
        _timer.Stop();
    }

    /// <summary>
    /// Level fractions; Segments prints each one multiplied by 100.
    /// </summary>
    private static readonly double[] Fibonacci = [0, .236, .382, .5, .618, 1, 1.618, 2.618];

    private async Task EditTextAsync(ChartDrawing drawing, bool creating)
    {
        // Captured so a save is skipped if the symbol or generation changed while the dialog was
        // open.
        var symbol = _symbol;
        var generation = _generation;
        var input = new TextBox
        {
            Text = drawing.Text ?? string.Empty,
            AcceptsReturn = true, MaxLength = 1_600, MinWidth = 280, MinHeight = 70, MaxHeight = 220,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = drawing.Tool == ChartDrawingTool.Table
                ? "Separate columns with | and rows with a new line" : "Enter your chart annotation"
        };
        var dialog = new ContentDialog
        {
            XamlRoot = _canvas.XamlRoot, RequestedTheme = _canvas.ActualTheme,
            Title = MainWindow.DrawingLabel(drawing.Tool), Content = input,
            PrimaryButtonText = creating ? "Place" : "Save", CloseButtonText = "Cancel",
            IsPrimaryButtonEnabled = input.Text.Trim().Length > 0
        };
        // Save/Place stays disabled while the text is blank after trimming.
        input.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = input.Text.Trim().Length > 0;
        dialog.Opened += (_, _) => input.Focus(FocusState.Programmatic);
        try
        {
            // A new annotation stores the drawing it was given. An edit re-reads the current
            // stored version, so changes made while the dialog was open, such as a colour, are
            // kept.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && _symbol == symbol
                && generation == _generation && (creating
                    ? drawing
                    : Drawings.FirstOrDefault(item => item.Id == drawing.Id)) is { } current)
                StoreDrawing(current with { Text = input.Text.Trim() });
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // ShowAsync throws when the dialog cannot be shown or its window goes away; nothing is saved then.
        }
        finally
        {
            // Runs after save, cancel or a failed show, clearing any held preview and repainting.
            _held = null; RenderLive(); Refresh();
        }
    }

    private static IEnumerable<Point> Handles(ChartDrawingTool tool, Point[] points)
        => ChartDrawingCatalog.IsStroke(tool) && points.Length > 1 ? [points[0], points[^1]] : points;

    /// <summary>
    /// Resets the draft and returns to Crosshair directly, without bumping the generation, and
    /// raises ToolEnded before storing.
    /// </summary>
    private void Finish(ChartDrawing drawing)
    {
        _draft.Clear();
        _stagedPoints = [];
        Tool = ChartDrawingTool.Crosshair;
        ToolEnded?.Invoke();
        // Annotations other than `Table` are stored only once their text is confirmed.
        if (ChartDrawingCatalog.IsAnnotation(drawing.Tool) && drawing.Tool != ChartDrawingTool.Table)
            _ = EditTextAsync(drawing, true);
        else StoreDrawing(drawing);
    }

    private void DrawArtwork(DrawingArtwork art, Brush brush, bool dashed, bool separateLabels)
    {
        foreach (var stroke in art.Strokes)
        {
            // A stroke with fewer than two points cannot form a line and is skipped.
            if (stroke.Points.Length < 2) continue;
            var collection = new PointCollection();
            foreach (var point in stroke.Points) collection.Add(point);
            var toneBrush = stroke.Tone is null ? brush : MxIcons.ToneBrush(stroke.Tone) ?? brush;
            Shape shape = stroke.Filled ? new Polygon { Points = collection } : new Polyline { Points = collection };
            // Filled shapes get a copy of a solid brush at 16% opacity; any other brush leaves the
            // fill empty.
            if (stroke.Filled) shape.Fill = toneBrush is SolidColorBrush solid ? new SolidColorBrush(solid.Color) { Opacity = .16 } : null;
            // Zero width means a fill with no outline.
            shape.Stroke = stroke.Width > 0 ? toneBrush : null;
            shape.StrokeThickness = stroke.Width; shape.Opacity = stroke.Opacity;
            shape.StrokeLineJoin = PenLineJoin.Round;
            // A very short dash with round caps renders as dots.
            if (stroke.Dotted) { shape.StrokeDashArray = new() { .4, 3 }; shape.StrokeDashCap = PenLineCap.Round; }
            else if (dashed) shape.StrokeDashArray = [4, 3];
            _canvas.Children.Add(shape);
        }
        // Collision tracking is shared only across this artwork's captions.
        var placed = separateLabels ? new List<Rect>() : null;
        foreach (var caption in art.Captions) DrawCaption(caption, brush, placed);
    }

    private void DrawCaption(DrawingCaption caption, Brush brush, List<Rect>? used = null)
    {
        // Captions well outside the plot are skipped; up to 320 px left and 160 px above are
        // allowed so partly visible captions still show.
        if (caption.At.X < -320 || caption.At.X > PlotWidth || caption.At.Y < -160
            || caption.At.Y > _canvas.ActualHeight) return;
        TextBlock Line(string value) => new()
        {
            Text = value, FontSize = 11, Foreground = brush, TextWrapping = TextWrapping.Wrap, MaxWidth = 310
        };
        FrameworkElement visual = Line(caption.Text);
        if (caption.Table)
        {
            var grid = new Grid { ColumnSpacing = 6, RowSpacing = 1 };
            // A table takes at most 20 rows of 12 cells, with a column added whenever a wider row
            // first appears.
            foreach (var cells in caption.Text.Replace("\r", "").Split('\n').Take(20))
            {
                var row = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var values = cells.Split('|').Take(12).ToArray();
                for (var column = 0; column < values.Length; column++)
                {
                    if (grid.ColumnDefinitions.Count <= column)
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var cell = Line(values[column].Trim()); cell.MaxWidth = 120;
                    Grid.SetRow(cell, row); Grid.SetColumn(cell, column); grid.Children.Add(cell);
                }
            }
            visual = grid;
        }
        if (caption.Card)
            visual = new Border
            {
                Child = visual, Padding = new(4, 1, 4, 1), BorderBrush = brush,
                BorderThickness = new(.7),
                Background = (Brush)Application.Current.Resources["MxPanel"]
            };
        _canvas.Children.Add(visual);
        // Measured with unbounded space to get its natural size before it is placed.
        visual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var bounds = new Rect(caption.At, visual.DesiredSize);
        if (caption.Centered) { bounds.X -= bounds.Width / 2; bounds.Y -= bounds.Height / 2; }
        if (used != null)
        {
            // X is clamped into the plot, then the caption is pushed just below any earlier
            // caption it overlaps (2 px margin, 3 px gap). The loop runs at most `used.Count + 1`
            // times.
            bounds.X = Math.Clamp(bounds.X, 0, Math.Max(0, PlotWidth - bounds.Width));
            for (var guard = 0; guard <= used.Count; guard++)
            {
                var below = used.Where(r => r.Left < bounds.Right + 2 && bounds.Left < r.Right + 2
                    && r.Top < bounds.Bottom + 2 && bounds.Top < r.Bottom + 2)
                    .Select(r => r.Bottom + 3).DefaultIfEmpty(bounds.Y).Max();
                if (below <= bounds.Y) break; bounds.Y = below;
            }
            used.Add(bounds);
        }
        Canvas.SetLeft(visual, bounds.X); Canvas.SetTop(visual, bounds.Y);
        // Bounds are recorded only while Render is drawing a stored drawing.
        if (_renderedId is { } id)
        {
            if (!_captionBounds.TryGetValue(id, out var drawingBounds)) _captionBounds[id] = drawingBounds = [];
            drawingBounds.Add(bounds);
        }
    }

    /// <summary>
    /// A hit on a caption rectangle counts first. Otherwise the artwork is rebuilt and each stroke
    /// segment is tested like a line.
    /// </summary>
    private bool HitArtwork(ProjectedDrawing projected, Point point)
    {
        if (_captionBounds.TryGetValue(projected.Drawing.Id, out var rectangles) &&
            rectangles.Any(r => r.Contains(point))) return true;
        var artwork = DrawingArtwork.Make(projected.Drawing.Tool, projected.Points,
            PlotWidth, _canvas.ActualHeight, projected.Drawing, projected.Data);
        foreach (var stroke in artwork.Strokes)
        {
            if (stroke.Width == 0) continue;
            var points = stroke.Points;
            // Filled shapes add a closing segment back to the first point through the modulo;
            // zero-width strokes cannot be hit.
            for (var index = 0; index < points.Length - 1 + (stroke.Filled ? 1 : 0); index++)
            {
                var from = points[index];
                var to = points[(index + 1) % points.Length];
                var dx = to.X - from.X; var dy = to.Y - from.Y;
                var len2 = dx * dx + dy * dy;
                var share = len2 > 0 ? Math.Clamp(((point.X - from.X) * dx + (point.Y - from.Y) * dy) / len2, 0, 1) : 0;
                if (Distance(point, new(from.X + share * dx, from.Y + share * dy)) <= GrabRadius) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Since is the revision at the time the preview was held; Refresh releases it once a later
    /// revision has been projected.
    /// </summary>
    private sealed record Held(Guid Id, ChartDrawingTool Tool, Point[] Points, int Since);
    /// <summary>
    /// Rebuilt on every Render.
    /// </summary>
    private readonly Dictionary<Guid, List<Rect>> _captionBounds = new();
    private Guid? _renderedId;
    private const double AxisWidth = 64;
    private const double GrabRadius = 7;
    private readonly Func<float> _scale;
    private readonly Canvas _canvas;
    private readonly ChartHost _chart;
    private readonly Func<IReadOnlyList<SmoothedCandle>> _candles;
    private readonly ChartDrawingStore _store;
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// The symbol whose drawings are shown; null disables input and storing.
    /// </summary>
    private string? _symbol;
    /// <summary>
    /// Bumped to invalidate every outstanding engine callback.
    /// </summary>
    private uint _generation;
    // Ticks can arrive faster than the engine worker drains them. Keep at most one pending engine
    // read; only its newest model is ever rendered.
    private bool _projectionPending;
    /// <summary>
    /// Anchors placed so far for the active multi-point tool.
    /// </summary>
    private readonly List<ChartDrawingAnchor> _draft = [];
    /// <summary>
    /// Screen points of the freehand stroke being drawn.
    /// </summary>
    private readonly List<Point> _stroke = [];
    private ProjectedDrawing[] _projected = [];
    /// <summary>
    /// Press point of the current gesture, and the latest hover or drag point.
    /// </summary>
    private Point? _pointerStart, _pointer;
    /// <summary>
    /// Drawing being edited, with an anchor index or -1 for a body drag.
    /// </summary>
    private (ChartDrawing Drawing, int Anchor)? _edit;
    private Guid? _selected;
    /// <summary>
    /// Incremented on every store or delete.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Screen projection of `_draft`, kept in step with it by Refresh and Render.
    /// </summary>
    private Point[] _stagedPoints = [];
    private Held? _held;
    /// <summary>
    /// A drawing with its screen points and its series artwork, which is null when the tool draws
    /// none.
    /// </summary>
    private sealed record ProjectedDrawing(ChartDrawing Drawing, Point[] Points, DrawingArtwork? Data);
}
