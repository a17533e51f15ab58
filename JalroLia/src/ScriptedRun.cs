/*
 * Drives the terminal window through a fixed acceptance script and turns the outcome into a JSON
 * verdict plus numbered PNG captures in the output directory. RunAsync keeps the machine awake and
 * waits for the first layout. It then either takes a single snapshot and exits, or runs the
 * preview suite or the live suite depending on the window state. Every gate goes through Check,
 * which logs PASS or FAIL and collects failures into _failures, while measurements go into
 * _result. Both are serialized at the end and the process exits with a code reflecting the
 * verdict. Screenshots copy screen pixels through CaptureWindow, so the main window is
 * re-activated after secondary windows close. Asynchronous UI effects are awaited with fixed
 * delays or the 8-second UntilAsync poll.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using JalroLia.State;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace JalroLia;

/// <summary>
/// Walks every acceptance gate automatically, writes numbered captures into --out-dir and exits
/// with a JSON verdict. Used both for the preview selftest and the disconnected live launch.
/// </summary>
internal sealed class ScriptedRun
{
    /// <summary>
    /// Standard Win32 execution-state flags. RunAsync ORs all three so the system and the display
    /// stay on for the whole run, because CaptureWindow copies pixels from the screen rather than
    /// rendering the window off-screen.
    /// </summary>
    private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x00000001, EsDisplayRequired = 0x00000002;

    /// <summary>
    /// SetThreadExecutionState holds the machine awake. PrintWindow renders an alert into a bitmap
    /// device context. GetWindowRect reads screen bounds. The foreground pair lets CaptureWindow
    /// refuse to copy a window that is covered, and lets snapshot mode push a secondary window to
    /// the front.
    /// </summary>
    [DllImport("kernel32")] private static extern uint SetThreadExecutionState(uint esFlags);
    [DllImport("user32")] private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    /// <summary>
    /// Fills the sequential Rect struct declared at the end of the class; its field order matches
    /// the Win32 RECT layout of left, top, right, bottom in screen pixels.
    /// </summary>
    [DllImport("user32")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32")] private static extern nint GetForegroundWindow();
    [DllImport("user32")] private static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// The terminal window under test, and the parsed command line that supplies the output
    /// directory, the state directory and the snapshot switches.
    /// </summary>
    private readonly MainWindow _window;
    private readonly LaunchOptions _options;
    /// <summary>
    /// Requirement texts of failed gates, in the order they failed. An empty list at the end is the
    /// only condition for a passing verdict, and the list itself is written out as "failures".
    /// </summary>
    private readonly List<string> _failures = new();
    /// <summary>
    /// Named measurements and notes, such as mode, candle count, fps, overlay line count, broker
    /// logo tally and last frame time. RunAsync adds "failures" and "pass" to it and serializes the
    /// whole dictionary as indented JSON.
    /// </summary>
    private readonly Dictionary<string, object?> _result = new();

    internal ScriptedRun(MainWindow window, LaunchOptions options)
    {
        _window = window;
        _options = options;
    }

    /// <summary>
    /// Failing a gate never stops the run; later gates still execute, so one verdict can list
    /// several independent failures while the log shows every gate in sequence.
    /// </summary>
    private void Check(bool condition, string requirement)
    {
        if (!condition) _failures.Add(requirement);
        RunLog.Line((condition ? "PASS" : "FAIL") + ": " + requirement);
    }

    /// <summary>
    /// Runs once per process and always ends it through Environment.Exit. Snapshot mode exits 0
    /// after one capture, a completed suite exits 0 on pass or 1 on any failure, and an escaping
    /// exception exits 2.
    /// </summary>
    internal async Task RunAsync()
    {
        try
        {
            // Requests that the system and display stay on continuously until the flags are
            // replaced with ES_CONTINUOUS alone.
            SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);
            // Lets the window lay out and the chart host start before any state is inspected; the
            // first gates read visual-tree elements and rendered frame counts.
            await Task.Delay(2500);

            // Snapshot mode: capture one named surface per run.
            if (_options.SnapshotTo != null)
            {
                // A detached window is captured on its own so the shot shows the window itself.
                if (_options.SnapshotWindow is { } windowSpec && _window.State.IsPreview)
                {
                    // Only reached in preview with a --snapshot-window spec. The helper marks the
                    // session connected, opens the requested window and captures that window
                    // rather than the terminal. The exit right after means none of the main-window
                    // snapshot steps below run.
                    await SnapshotSecondaryWindowAsync(windowSpec, _options.SnapshotTo);
                    RunLog.Flush();
                    Environment.Exit(0);
                }
                // Main-window snapshot: an optional bottom tab and an optional sign-in sheet are
                // set up, then a 900 ms settle precedes the single capture and the exit with code
                // 0, whether or not the capture was taken.
                if (_options.SnapshotTab is { } tab) _window.SelectBottomTab(tab);
                if (_options.SnapshotSignIn)
                {
                    // The call is not awaited, so execution moves straight on to the delay and the
                    // capture while the sheet is still showing.
                    _window.ShowSignInDialogAsync();
                }
                await Task.Delay(900);
                CaptureWindow(_options.SnapshotTo);
                RunLog.Flush();
                Environment.Exit(0);
            }

            // The two suites are exclusive: preview exercises the sample book and the real chart
            // engine, while live checks a disconnected launch that must show no sample data.
            if (_window.State.IsPreview) await PreviewChecksAsync();
            else await LiveChecksAsync();

            // The verdict keys are added after the suite so they sit beside the measurements in
            // one object. The file name differs per mode, so a preview run and a live run writing
            // to the same directory keep separate results.
            _result["failures"] = _failures;
            bool pass = _failures.Count == 0;
            _result["pass"] = pass;
            string file = _window.State.IsPreview ? "RESULT-preview.json" : "RESULT-live.json";
            File.WriteAllText(Path.Combine(_options.OutDir, file),
                JsonSerializer.Serialize(_result, new JsonSerializerOptions { WriteIndented = true }));
            RunLog.Line($"selftest {(pass ? "PASS" : "FAIL")} → {file}");
            RunLog.Flush();
            // Give the platform one pass to drain the final frame before the process exits.
            await Task.Delay(500);
            // Exit code 0 means every Check passed and 1 means at least one failed, letting a
            // caller read the verdict without parsing the JSON.
            Environment.Exit(pass ? 0 : 1);
        }
        catch (Exception error)
        {
            // The full exception text, including its stack, is logged and flushed before exiting
            // with 2, so a crash is distinguishable from ordinary gate failures, which exit with
            // 1.
            RunLog.Line($"SCRIPTED RUN EXCEPTION: {error}");
            RunLog.Flush();
            Environment.Exit(2);
        }
        finally
        {
            // Replaces the earlier request with ES_CONTINUOUS alone, which clears the system and
            // display requirements set at the start.
            SetThreadExecutionState(EsContinuous);
        }
    }

    // ---- drawings ------------------------------------------------------------------------

    /// <summary>Draws, aims, moves and abandons a trend line the way a pointer does.</summary>
    private async Task DrawingLiveChecksAsync(ChartDrawingOverlay drawings)
    {
        // The trendline tool is driven through Begin, Move and End with chart-relative points, as
        // a pointer would. LinesForTests exposes each on-screen line as (x1, y1, x2, y2, flag),
        // where the gates expect the flag to be true while dragging and false once released.
        drawings.SetTool(ChartDrawingTool.Trendline);
        // Starts the drag at (200, 300). The two moves end only 5 px below the start over a 280 px
        // run, which these gates treat as "nearly level".
        Check(drawings.Begin(At(200, 300)), "a trendline drag starts on the chart");
        drawings.Move(At(340, 303));
        drawings.Move(At(480, 305));
        var lines = drawings.LinesForTests;
        // While dragging, the gate expects exactly one line, with its flag set, whose x
        // coordinates follow the pointer exactly from 200 to 480.
        Check(lines is { Count: 1 } && lines[0].Item5 && lines[0].Item1 == 200 && lines[0].Item3 == 480,
            "the line shows while it is being drawn, before the button is released");
        // With the pointer at y 305, both ends must share one y within 1 px of 300; the small
        // drift is snapped level in the preview.
        Check(lines is { Count: 1 } && lines[0].Item2 == lines[0].Item4 && Math.Abs(lines[0].Item2 - 300) < 1,
            "a line drawn nearly level is previewed level");

        // A 40 px drop over the same run is no longer nearly level, so the end must sit exactly at
        // the pointer: y1 300 and y2 340.
        drawings.Move(At(480, 340));
        lines = drawings.LinesForTests;
        Check(lines is { Count: 1 } && lines[0].Item2 == 300 && lines[0].Item4 == 340, "a deliberate slope follows the pointer");
        // Moving back to y 305 before releasing checks that the level snap returns once the slope
        // becomes small again.
        drawings.Move(At(480, 305));
        Check(drawings.End(At(480, 305)), "the drag ends");
        lines = drawings.LinesForTests;
        Check(lines is { Count: 1 } && !lines[0].Item5 && lines[0].Item2 == lines[0].Item4 && Math.Abs(lines[0].Item2 - 300) < 1,
            "the released line stays where it was dropped while it is stored");

        // The stored drawing is read after 450 ms. The list pattern requires exactly one drawing
        // with exactly two anchors, equal prices and a later end time.
        await Task.Delay(450);
        Check(drawings.Drawings is [{ Anchors: [var levelStart, var levelEnd] }]
              && levelStart.Price == levelEnd.Price && levelEnd.Time > levelStart.Time,
            "a line drawn nearly level is stored exactly level");
        lines = drawings.LinesForTests;
        // After storage, the line projected back from its data anchors must land within 1.5 px of
        // the drop position: (200, 300) to (480, 300).
        Check(lines is { Count: 1 } && LineNear(lines[0], 200, 300, 480, 300), "the stored line is drawn where it was dropped");
        CaptureWindow(Path.Combine(_options.OutDir, "preview-drawing-level-1440x900.png"));

        // The pointer tool aims a line by one of its ends.
        drawings.SetTool(ChartDrawingTool.Crosshair);
        await Task.Delay(250);
        // With the crosshair tool, pressing on the right end at (480, 300) grabs that end.
        // Dragging it to (520, 240) moves only that end, and the start stays at (200, 300).
        Check(drawings.Begin(At(480, 300)), "the pointer tool picks up a line's end");
        drawings.Move(At(520, 240));
        lines = drawings.LinesForTests;
        Check(lines is { Count: 1 } && LineNear(lines[0], 200, 300, 520, 240), "a line follows the pointer while its end is dragged");
        Check(drawings.End(At(520, 240)), "the end is dropped");
        await Task.Delay(450);
        // A higher on-screen point means a higher price, so moving the end upward from y 300 to y
        // 240 must store an end price above the start price.
        Check(drawings.Drawings is [{ Anchors: [var aimedStart, var aimedEnd] }] && aimedEnd.Price > aimedStart.Price,
            "the dragged end is stored at its new level");
        CaptureWindow(Path.Combine(_options.OutDir, "preview-drawing-aimed-1440x900.png"));

        // Picked up by its middle, the whole line moves; an abandoned drag puts it back.
        Check(drawings.Begin(At(360, 270)), "the pointer tool picks up a line by its middle");
        // (360, 270) is the midpoint of (200, 300)–(520, 240), so the press grabs the body. Moving
        // to (380, 330) shifts by (+20, +60), and both ends must follow: (220, 360)–(540, 300).
        drawings.Move(At(380, 330));
        lines = drawings.LinesForTests;
        Check(lines is { Count: 1 } && LineNear(lines[0], 220, 360, 540, 300), "a whole line follows the pointer while it is moved");
        // CancelPointer abandons the drag instead of ending it; after 300 ms the line must be back
        // at (200, 300)–(520, 240).
        drawings.CancelPointer();
        await Task.Delay(300);
        lines = drawings.LinesForTests;
        Check(lines is { Count: 1 } && LineNear(lines[0], 200, 300, 520, 240), "an abandoned drag puts the line back");
        // DeleteSelected relies on the line still being selected from the drag. The drawing list
        // must be empty afterwards, so the extended checks start with a clean overlay.
        Check(drawings.DeleteSelected() && drawings.Drawings.Count == 0, "the test line is removed");

        await ExtendedDrawingChecksAsync(drawings);
    }

    /// <summary>
    /// Acceptance coverage for drawing tools: the tool strip, the shared artwork backend (dotted
    /// guides plus ratio captions) and anchor placement for one tool per placement style.
    /// </summary>
    private async Task ExtendedDrawingChecksAsync(ChartDrawingOverlay overlay)
    {
        // Panels are found by their XAML Name in a depth-first search. The gate requires the strip
        // to be horizontal and placed inside the workspace toolbar immediately before the quick
        // indicators panel, using sibling indices.
        var strip = FindElement<StackPanel>(_window.Content, panel => panel.Name == "DrawingToolStrip");
        var workspace = FindElement<StackPanel>(_window.Content, panel => panel.Name == "WorkspaceToolbar");
        var quick = FindElement<StackPanel>(_window.Content, panel => panel.Name == "QuickIndicators");
        Check(strip is not null && strip.Orientation == Orientation.Horizontal
              && workspace is not null && quick is not null
              && workspace.Children.Contains(strip)
              && workspace.Children.IndexOf(strip) + 1 == workspace.Children.IndexOf(quick),
            "the horizontal drawing groups are directly before Indicators");

        // Every tool on the strip also has an entry in the grouped Drawing Tools sub-menu.
        var menuBar = FindElement<MenuBar>(_window.Content, element => element.Name == "TerminalMenus");
        // Flattens the children of every top-level menu and takes the single sub-menu titled
        // "Drawing Tools", or null if there is none.
        var drawingTools = menuBar is null ? null
            : menuBar.Items.SelectMany(top => top.Items).OfType<MenuFlyoutSubItem>()
                .SingleOrDefault(item => item.Text == "Drawing Tools");
        // The strip labels are the item texts of every strip button's flyout, in order. The menu
        // labels are the item texts of every group inside the sub-menu. SequenceEqual requires the
        // same tools in the same order, and the count must match the whole catalog.
        string[] stripLabels = strip is null ? Array.Empty<string>() : strip.Children
            .OfType<Button>().SelectMany(button => ((MenuFlyout)button.Flyout!).Items)
            .OfType<MenuFlyoutItem>().Select(i => i.Text).ToArray();
        string[] menuLabels = drawingTools is null ? Array.Empty<string>() : drawingTools.Items
            .OfType<MenuFlyoutSubItem>().SelectMany(group => group.Items)
            .OfType<MenuFlyoutItem>().Select(i => i.Text).ToArray();
        Check(stripLabels.SequenceEqual(menuLabels) && stripLabels.Length == ChartDrawingCatalog.Tools.Count,
            "all drawing tools have matching chart-strip and Charts menu entries");

        // Six screen points shared by the artwork and placement checks. The harmonic tools use the
        // first five as X, A, B, C and D. Stroke tools sweep through all six, and click-placed
        // tools take as many as their anchor count.
        Windows.Foundation.Point[] pivots =
        {
            new(70, 170), new(110, 90), new(145, 145), new(180, 75), new(220, 140), new(250, 115)
        };
        var harmonicPoints = pivots.Take(5).ToArray();

        // Guide geometry: one dotted segment per ratio leg, two borderless filled triangles and
        // one solid outline through the five pivots, with each guide labelled by its ratio.
        ChartDrawingAnchor[] harmonicAnchors =
        {
            new(0, 100), new(1, 200), new(2, 150), new(3, 225), new(4, 125)
        };
        foreach (var tool in new[] { ChartDrawingTool.Xabcd, ChartDrawingTool.Cypher })
        {
            var drawing = new ChartDrawing(Guid.NewGuid(), tool, harmonicAnchors, null, null);
            var artwork = DrawingArtwork.Make(tool, harmonicPoints, 400, 300, drawing, null);
            (int from, int to)[] expectedGuides = { (0, 2), (1, 3), (2, 4), (0, 4) };
            // Dotted strokes are expected in the order of expectedGuides, each joining the two
            // pivots of its pair: XB, AC, BD and XD. The check also requires exactly two filled
            // strokes of width 0, and exactly one plain stroke whose points equal all five pivots.
            var guides = artwork.Strokes.Where(s => s.Dotted).ToArray();
            Check(guides.Length == 4
                  && expectedGuides.Select((pair, i) => guides[i].Points.SequenceEqual(new[] { pivots[pair.from], pivots[pair.to] })).All(matches => matches)
                  && artwork.Strokes.Count(s => s.Filled && s.Width == 0) == 2
                  && artwork.Strokes.Count(s => !s.Dotted && !s.Filled && s.Points.SequenceEqual(harmonicPoints)) == 1,
                $"{tool} renders four dotted guides, four solid legs and two borderless triangle fills");

            // Worked ratios from the anchor prices: XA = 100, AB = 50 (0.5), BC = 75 (1.5), CD =
            // 100 (1.333) and AD = 75 (0.75). For the Cypher, XC = 125 gives XC/XA 1.25 and CD/XC
            // 0.8. Only centred captions are compared, in order.
            string[] labels = tool == ChartDrawingTool.Xabcd
                ? new[] { "AB/XA 0.5", "BC/AB 1.5", "CD/BC 1.333", "AD/XA 0.75" }
                : new[] { "AB/XA 0.5", "XC/XA 1.25", "CD/BC 1.333", "CD/XC 0.8" };
            Check(artwork.Captions.Where(c => c.Centered).Select(c => c.Text).SequenceEqual(labels),
                $"{tool} labels each dotted guide with the corresponding price ratio");
        }

        // One tool per placement style, each placed and stored the way the chart places it.
        ChartDrawingTool[] stageTools =
        {
            ChartDrawingTool.Xabcd, ChartDrawingTool.Cypher, ChartDrawingTool.Fibonacci,
            ChartDrawingTool.Fibonacci, ChartDrawingTool.Impulse, ChartDrawingTool.Triangle,
            ChartDrawingTool.Abcd, ChartDrawingTool.Xabcd, ChartDrawingTool.Text
        };
        // Fibonacci and Xabcd appear twice in the list. Because each pass deletes the drawing it
        // created, the second pass of a tool again finds only its own drawing.
        foreach (var tool in stageTools)
        {
            int anchorCount = ChartDrawingCoordinates.AnchorCount(tool);
            overlay.SetTool(tool);
            // Stroke tools are placed with one press at the first pivot, moves through the rest
            // and a release at the last. The other tools get one press-and-release click per
            // anchor, with 90 ms between clicks.
            if (ChartDrawingCatalog.IsStroke(tool))
            {
                overlay.Begin(pivots[0]);
                foreach (var point in pivots.Skip(1)) overlay.Move(point);
                overlay.End(pivots[^1]);
            }
            else
            {
                foreach (var point in pivots.Take(anchorCount))
                {
                    overlay.Begin(point);
                    overlay.End(point);
                    await Task.Delay(90);
                }
            }
            // Waits up to about 8 s for a stored drawing of this tool whose anchor count the
            // catalog accepts. The drawing is then deleted by id, so the next tool starts from an
            // empty overlay.
            bool stored = await UntilAsync(() => overlay.Drawings.Any(d =>
                d.Tool == tool && ChartDrawingCatalog.Accepts(tool, d.Anchors.Length)));
            Check(stored, $"{MainWindow.DrawingLabel(tool)} stores the chart anchors from its placement gesture");
            var created = overlay.Drawings.FirstOrDefault(d => d.Tool == tool);
            if (created is not null) overlay.DeleteDrawing(created.Id);
        }
    }

    // ---- live: disconnected launch -------------------------------------------------------

    private async Task BrokerChoiceChecksAsync()
    {
        var state = _window.State;
        string picture = Path.Combine(_options.OutDir, "live-signin-1440x900.png");
        // Polls every 250 ms for up to 8000 ms (32 polls) for the broker registry to fill; the
        // loop exits early as soon as any broker is listed.
        for (int waited = 0; waited < 8000 && state.Brokers.Count == 0; waited += 250)
        {
            await Task.Delay(250);
        }
        // The open sign-in dialog must carry a SignInDialog.Probe in its Tag. Without the probe no
        // broker gate can run, so one failure is recorded, the screen is captured and the rest is
        // skipped.
        if (_window.OpenSignInDialog?.Tag is not SignInDialog.Probe sheet)
        {
            Check(false, "the Sign In sheet exposes its broker choice to the gate");
            CaptureWindow(picture);
            return;
        }
        if (state.Brokers.Count == 0)
        {
            // Without a registry there is nothing to choose from; unlisted brokers still work by
            // typing an address, so a missing registry skips the choice rather than failing the
            // whole live run.
            CaptureWindow(picture);
            _result["brokerChoice"] = "not checked: the broker registry was unreachable";
            RunLog.Line("broker registry unreachable: tiles and logo rows not checked");
            // Even when the registry is empty, the sheet must show zero tiles, so this branch
            // still contributes one gate.
            Check(sheet.TileKeys().Count == 0, "no broker tiles without a registry");
            return;
        }
        // Logos load from disk on a background thread; let any pending ones land before counting.
        await Task.Delay(300);
        var featured = state.FeaturedBrokers;
        // The first featured broker is the expected initial choice, and the later tile press
        // returns to it.
        string first = featured[0].BrokerKey;
        bool hasMore = state.Brokers.Count > featured.Count;
        Check(sheet.TileKeys().SequenceEqual(featured.Select(b => b.BrokerKey)),
            "the featured brokers are the sheet's tiles");
        Check(sheet.ChosenKey() == first, "the first featured broker is chosen to begin with");
        // Logos().Total counts drawn logos. Before any search it must equal the tile count,
        // meaning one logo per featured tile.
        Check(sheet.Logos().Total == featured.Count, "every broker tile draws a logo");
        Check(!hasMore || featured.All(b => sheet.TileIsStarred(b.BrokerKey)), "featured tiles carry the Featured mark");
        await Task.Delay(1500);
        CaptureWindow(picture);

        // A demo server has to be findable and say what it is, since it is the safe one to use.
        var demo = featured.FirstOrDefault(b => b.IsDemoOnly);
        // The demo check runs only if some featured broker is demo-only. Its tile caption must
        // start with "Demo server", and a search by its name must list it within 1.8 s.
        if (demo is not null)
        {
            Check(sheet.TileCaption(demo.BrokerKey).StartsWith("Demo server", StringComparison.Ordinal),
                "the demo broker's tile says Demo server");
            sheet.Search(demo.BrokerName);
            await Task.Delay(1800);
            Check(sheet.ResultKeys().Contains(demo.BrokerKey), "searching lists the demo broker");
            CaptureWindow(Path.Combine(_options.OutDir, "live-signin-broker-search-1440x900.png"));
        }

        // Every catalog broker stays reachable from the search, not just the featured few — and
        // every row, like every tile, has the logo drawn beside the name.
        var other = state.Brokers.FirstOrDefault(b => !featured.Contains(b));
        if (other is not null)
        {
            sheet.Search(other.BrokerName);
            await Task.Delay(500);
            var results = sheet.ResultKeys();
            Check(results.Contains(other.BrokerKey), "searching finds a broker that is not featured");
            // Logos are counted over tiles and search rows together, so with, say, 4 featured
            // tiles and 1 result row the total must be 5.
            Check(sheet.Logos().Total == featured.Count + results.Count, "every search row draws a logo beside the name");
            Check(sheet.PickResult(other.BrokerKey), "a search row can be picked");
            await Task.Delay(500);
            // Picking a result must make it the chosen broker, add it to the tile row and clear
            // the results list.
            Check(sheet.ChosenKey() == other.BrokerKey
                  && sheet.TileKeys().Contains(other.BrokerKey)
                  && sheet.ResultKeys().Count == 0,
                "a broker picked from the search becomes the chosen tile and the search closes");
            // Pressing a tile chooses its broker, and the picked broker stays on the row.
            Check(sheet.PickTile(first), "a tile can be pressed");
            await Task.Delay(400);
            Check(sheet.ChosenKey() == first && sheet.TileKeys().Contains(other.BrokerKey),
                "pressing a tile chooses it and keeps the picked broker on the row");
        }
        else
        {
            sheet.Search(""); // nothing left to search for: clear the results
            await Task.Delay(400);
        }
        await Task.Delay(1500);

        // Deconstructs the logo probe into drawn logos, brokers with a picture address and
        // pictures actually shown. The tally is recorded as information, not as a gate.
        var (drawn, withAddress, shown) = sheet.Logos();
        _result["brokerLogos"] = $"{shown} of {withAddress} pictures shown, {drawn} logos drawn";
        RunLog.Line($"broker logos: {shown} of {withAddress} pictures shown, {drawn} drawn");
    }

    /// <summary>
    /// Live suite for a launch without a broker connection. It checks the sign-in sheet and its
    /// broker choice, dismissal latching and the Navigator add-account entry. It then checks that
    /// the state holds no sample data or prices and that the chart has zero candles, and finishes
    /// with resize and minimize cycles.
    /// </summary>
    private async Task LiveChecksAsync()
    {
        var state = _window.State;
        _result["mode"] = "live";

        // Sign-in is offered on a disconnected launch, and dismissing it latches.
        Check(_window.OpenSignInDialog is not null, "Sign In is offered on a disconnected launch");
        await BrokerChoiceChecksAsync();
        // Hiding the sheet from code counts as a user dismissal. The gates that follow expect
        // State.UserDismissedSignIn to latch, and a repeated launch offer to stay closed.
        _window.OpenSignInDialog?.Hide();
        await Task.Delay(700);
        Check(_window.OpenSignInDialog is null, "the sheet closed");
        Check(state.UserDismissedSignIn, "dismissal latches");
        state.OfferSignInOnLaunch();
        await Task.Delay(300);
        Check(_window.OpenSignInDialog is null, "a dismissed sheet stays dismissed");

        // The Navigator's Accounts section carries its own + for adding an account.
        var navigatorAdd = _window.NavigatorForTests.AddAccountButtonForTests;
        Check(navigatorAdd is not null && navigatorAdd.IsEnabled,
            "Navigator ▸ Accounts carries an enabled + (Add account)");
        // The + button is pressed through its UI Automation invoke pattern, as assistive
        // technology would press it, instead of raising Click directly.
        if (navigatorAdd is not null &&
            new ButtonAutomationPeer(navigatorAdd).GetPattern(PatternInterface.Invoke) is IInvokeProvider addAccountInvoke)
        {
            addAccountInvoke.Invoke();
            await Task.Delay(700);
            Check(_window.OpenSignInDialog is not null, "the Navigator + opens Sign In");
            CaptureWindow(Path.Combine(_options.OutDir, "live-navigator-add-account-1440x900.png"));
            // After capturing, the sheet opened from the Navigator is hidden and must close within
            // 700 ms, so the next sheet starts from a closed state.
            _window.OpenSignInDialog?.Hide();
            await Task.Delay(700);
            Check(_window.OpenSignInDialog is null, "Sign In opened from the Navigator closes again");
        }

        // Opening the sheet with a saved account simulates adding a second account from an
        // existing session. The gate expects a different title and a Cancel close button.
        _window.ShowSignInDialogAsync(new SavedAccount("sample-broker", "Sample Broker", "", "100234", true));
        await Task.Delay(700);
        Check(_window.OpenSignInDialog?.Title as string == "Add an account" && _window.OpenSignInDialog.CloseButtonText == "Cancel",
            "adding from a signed-in session is titled Add an account and can be cancelled");
        CaptureWindow(Path.Combine(_options.OutDir, "live-add-account-sheet-1440x900.png"));
        _window.OpenSignInDialog?.Hide();
        await Task.Delay(700);

        // No sample name, number or book while disconnected.
        Check(state.DisplayBrokerName == "Not connected", "no broker-shaped name while disconnected");
        Check(state.DisplayAccountNumber is null, "no account chip while disconnected");
        Check(state.WatchRows.Count == 0, "no symbols before a broker catalog");
        Check(state.Positions.Count == 0, "no demo positions");
        Check(state.Pending.Count == 0, "no demo pending orders");
        Check(state.History.Count == 0, "no demo history");

        var m = state.Metrics;
        // Each account metric must render the em dash placeholder; one named gate per field keeps
        // a failing field identifiable in the verdict.
        foreach (var (name, value) in new[] {
                     ("balance", m.Balance), ("equity", m.Equity), ("credit", m.Credit),
                     ("marginUsed", m.MarginUsed), ("freeMargin", m.FreeMargin), ("bonus", m.Bonus),
                     ("marginLevel", m.MarginLevel), ("unrealizedPnl", m.UnrealizedPnl) })
            Check(value == "—", $"account {name} renders — while disconnected");
        Check(state.TicketBid == "—" && state.TicketAsk == "—" && state.TicketSpread == "—",
            "the order ticket has no price while disconnected");
        Check(!state.IsConnectedForTrading, "trading is gated off while disconnected");

        Check(_window.Bounds.Width > 0, "window laid out");
        CaptureWindow(Path.Combine(_options.OutDir, "live-disconnected-1440x900.png"));

        // WaitForFramesAsync waits up to 10 s for the first rendered frame, so the candle count
        // below reads an engine that is already running.
        await WaitForFramesAsync();
        var chart = _window.ChartHostForTests;
        long candles = await EngineCandleCountAsync(chart);
        Check(candles == 0, $"no candles while disconnected (got {candles})");

        await StructuralCyclesAsync(chart);
    }

    // ---- preview: sample book, real engine ------------------------------------------------

    private async Task PreviewChecksAsync()
    {
        // Preview suite. It starts with state invariants and the engine candle count and a
        // 10-second frame-rate sample. It then walks indicators, templates, the chart grid with
        // detach and dock, menus, drawings, alerts, dialogs, scripts, separate chart windows,
        // replay and tester, and finishes with resize cycles.
        var state = _window.State;
        _result["mode"] = "preview";
        Check(state.IsPreview, "preview mode is explicit");
        Check(_window.OpenSignInDialog is null, "no sign-in offer in preview (a deliberate choice)");
        Check(state.DisplayAccountNumber is not null, "preview shows its watermarked account chip");
        Check(state.WatchRows.Count > 0 && state.Positions.Count > 0, "preview keeps its sample book");
        Check(!state.IsConnectedForTrading, "preview never enables trading");

        await WaitForFramesAsync();
        var chart = _window.ChartHostForTests;
        long candles = await EngineCandleCountAsync(chart);
        _result["chartCandles"] = candles;
        // The preview sample series is expected to deliver exactly 5,000 candles into the native
        // engine.
        Check(candles == 5000, $"5,000 candles through the real BarSeriesChanged path (got {candles})");

        // Frame rate over ten seconds with the full series loaded.
        long framesBefore = chart.FramesRendered;
        var clock = Stopwatch.StartNew();
        await Task.Delay(10000);
        // Frames rendered over the measured elapsed time. For example, 600 new frames in 10.0 s
        // give 60 fps, and the gate requires at least 55.
        double fps = (chart.FramesRendered - framesBefore) / clock.Elapsed.TotalSeconds;
        _result["chartFps10s"] = Math.Round(fps, 2);
        Check(fps >= 55, $"chart sustains ~60 fps with 5,000 candles (got {fps:0.0})");

        // Both indicators are added with default parameters; after 700 ms the engine's own
        // indicator list must mention both type names.
        _window.IndicatorsForTests.Add("moving_average");
        _window.IndicatorsForTests.Add("rsi");
        await Task.Delay(700);
        string indicators = await ListIndicatorsAsync(chart);
        Check(indicators.Contains("moving_average") && indicators.Contains("rsi"),
            "engine accepted default-param indicators (got " + indicators + ")");
        _result["indicators"] = indicators;

        // Templates and workspace profiles round-trip.
        var template = _window.CaptureChartTemplate("Scripted test");
        _window.IndicatorsForTests.RemoveAll();
        _window.ApplyChartTemplate(template with { ShowVolume = false });
        await Task.Delay(300);
        Check(!state.ChartShowsVolume && (await ListIndicatorsAsync(chart)).Contains("moving_average"),
            "chart template restores appearance and the active indicator set");
        _window.ApplyChartTemplate(template);
        var workspace = _window.CaptureWorkspaceProfile("Scripted test");
        // Applies a copy with the watchlist hidden and the trade panel shown, checks both, then
        // reapplies the captured profile to restore the original panels.
        _window.ApplyWorkspaceProfile(workspace with { Watchlist = false, Trade = true });
        Check(!state.ShowsWatchlistPanel && state.ShowsTradePanel, "workspace profile restores panel visibility");
        _window.ApplyWorkspaceProfile(workspace);

        _window.SetIndicatorLibrary(true);
        _window.AddLibraryIndicator("moving_average");
        await Task.Delay(200);
        Check(_window.IndicatorsForTests.Applied.Count(indicator => indicator.Type == "moving_average") == 2,
            "indicator library adds an instance from the shared catalog to the active chart");
        CaptureWindow(Path.Combine(_options.OutDir, "preview-indicator-library-1440x900.png"));
        _window.SetIndicatorLibrary(false);
        _window.IndicatorsForTests.RemoveAll();
        await Task.Delay(400);

        // Multi-chart grid.
        _window.SetChartGridLayout(ChartGridLayout.TwoByTwo);
        var layoutButton = FindElement<DropDownButton>(_window.Content, button =>
            AutomationProperties.GetAutomationId(button) == "chart.layout");
        var layouts = layoutButton?.Flyout as MenuFlyout;
        // The layout drop-down is found by automation id. Its flyout must hold five items, and
        // exactly one checked toggle item must read "2 × 2".
        Check(layouts is not null && layouts.Items.Count == 5
              && layouts.Items.OfType<ToggleMenuFlyoutItem>().SingleOrDefault(item => item.IsChecked)?.Text == "2 × 2",
            "the chart icon strip offers all five layouts and indicates the selected grid");
        var secondaries = _window.SecondaryChartsForTests;
        // Waits up to 5 s, polling every 100 ms, until every secondary pane has rendered; a 2 × 2
        // grid adds three panes beside the primary chart.
        var gridDeadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < gridDeadline && secondaries.Any(pane => pane.RenderedFrames == 0))
            await Task.Delay(100);
        Check(secondaries.Count == 3 && secondaries.All(pane => pane.CandleCount == 5000 && pane.RenderedFrames > 0),
            "2 × 2 layout renders three additional native engines ("
            + string.Join(", ", secondaries.Select(pane => $"{pane.CandleCount} bars / {pane.RenderedFrames} frames")) + ")");

        var secondary = secondaries.FirstOrDefault();
        if (secondary is not null)
        {
            Guid? rectangleId = null;
            var drawings = secondary.DrawingsOverlay;
            if (drawings is not null)
            {
                // Draws a rectangle directly on the first secondary pane, from (35, 45) to (90,
                // 100), then waits for it to be stored.
                secondary.SetDrawingTool(ChartDrawingTool.Rectangle);
                drawings.Begin(new Windows.Foundation.Point(35, 45));
                drawings.End(new Windows.Foundation.Point(90, 100));
                Check(await UntilAsync(() => drawings.Drawings.Any(d => d.Tool == ChartDrawingTool.Rectangle)),
                    "a secondary chart accepts a drawing directly");
                rectangleId = drawings.Drawings.LastOrDefault(d => d.Tool == ChartDrawingTool.Rectangle)?.Id;
                // A fresh store read from the state directory shows what was actually persisted;
                // the rectangle must appear under the pane's own symbol.
                var store = new ChartDrawingStore(_options.StateDir);
                Check(rectangleId.HasValue
                      && store.BySymbol.GetValueOrDefault(secondary.Cell.Symbol)?.Any(d => d.Id == rectangleId) == true,
                    "the secondary pane persists its drawing under its symbol");
            }

            // Attaches a library study to the secondary cell by id. The gate requires a script
            // instance with a non-zero engine id and the matching name on that pane, and no script
            // on the main chart.
            await _window.AttachNavigatorScriptAsync(
                "study:Smart Money Concepts/Smart Money Concepts Engine [Quantum Algo]", secondary.Cell.Id);
            Check(secondary.Indicators.Applied.Any(item => item.Type == "script" && item.EngineId != 0
                      && item.Params["source"]?.GetValue<string>() is { } source
                      && ChartScripts.NameFor(source) == "Smart Money Concepts Engine [Quantum Algo]")
                  && !_window.IndicatorsForTests.Applied.Any(item => item.Type == "script"),
                "the community Smart Money Concepts study attaches from the Navigator library to the targeted grid pane only");

            // A detached pane takes its drawings and scripts along and docks back on close.
            var detached = _window.DetachChartCell(secondary.Cell);
            Check(detached is not null && await UntilAsync(() => detached.Pane.RenderedFrames > 0)
                  && _window.SecondaryChartsForTests.All(pane => pane.Cell != secondary.Cell),
                "detaching a chart moves it into its own visible native window");
            if (detached is not null)
            {
                Check(rectangleId.HasValue
                      && detached.Pane.DrawingsOverlay?.Drawings.Any(d => d.Id == rectangleId) == true,
                    "a drawing follows its chart into a detached window");
                // The rectangle and the script are removed inside the detached window, so the
                // later gates can check that docking does not bring them back.
                if (rectangleId is { } drawingId) detached.Pane.DrawingsOverlay?.DeleteDrawing(drawingId);
                Check(await UntilAsync(() => detached.Indicators.Applied.Any(item => item.Type == "script" && item.EngineId != 0)),
                    "the detached pane keeps its attached script");
                detached.Indicators.RemoveAllOfType("script");
            }
            // Closing the detached window docks the cell again; the gate waits until a docked pane
            // for the same cell renders frames.
            detached?.Close();
            Check(await UntilAsync(() => _window.SecondaryChartsForTests.Any(pane =>
                    pane.Cell == secondary.Cell && pane.RenderedFrames > 0)),
                "closing the detached chart docks it back into the workspace");
            Check(!_window.SecondaryChartsForTests.Single(pane => pane.Cell.Id == secondary.Cell.Id)
                    .Indicators.Applied.Any(i => i.Type == "script"),
                "docking a chart after removing its final script keeps it removed");
            // Re-activation brings the terminal back to the foreground; CaptureWindow skips any
            // window that is not in front.
            _window.Activate();

            // Panes swap places and the active one detaches like any other.
            var beforeMoves = _window.CaptureWorkspaceProfile("Before pane moves");
            var order = _window.ChartCellOrderForTests.ToList();
            Guid activeId = _window.ActiveChartCellForTests;
            int index = order.IndexOf(activeId);
            // Moves onto the next cell, or onto the previous one when the active cell is last;
            // with 4 cells and the active one at index 3, step is −1 and the target index is 2.
            int step = index < order.Count - 1 ? 1 : -1;
            Check(_window.MoveChartCellOnto(activeId, order[index + step])
                  && _window.ChartCellOrderForTests.ToList().IndexOf(activeId) == index + step
                  && _window.ChartCellOrderForTests.Count == order.Count,
                "a chart pane moves to another place in the layout");
            // Moving onto the same target a second time swaps the two cells back, so the order
            // must equal the saved one.
            Check(_window.MoveChartCellOnto(activeId, order[index + step])
                  && _window.ChartCellOrderForTests.SequenceEqual(order),
                "moving it back restores the layout");
            // Detaching the active cell must remove it from the docked order and make another cell
            // active.
            var detachedActive = _window.DetachActiveChart();
            Check(detachedActive is not null && _window.ActiveChartCellForTests != activeId
                  && !_window.ChartCellOrderForTests.Contains(activeId),
                "the active chart detaches into its own window like any other pane");
            detachedActive?.Close();
            Check(await UntilAsync(() => _window.ChartCellOrderForTests.Contains(activeId)),
                "closing the detached active chart docks it back");
            // Restores the profile captured before the moves so later gates see the original grid.
            _window.ApplyWorkspaceProfile(beforeMoves);
            await Task.Delay(600);
            _window.Activate();
        }
        CaptureWindow(Path.Combine(_options.OutDir, "preview-chart-grid-1440x900.png"));

        // A lone chart detaches into full screen and docks back into its slot.
        var fourCharts = _window.CaptureWorkspaceProfile("Four charts");
        _window.SetChartGridLayout(ChartGridLayout.Single);
        var single = _window.DetachActiveChart();
        // In a single-chart layout, detaching must open a full-screen window that renders frames.
        Check(single?.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen
              && await UntilAsync(() => single.Pane.RenderedFrames > 0),
            "a lone chart detaches into full screen");
        if (single is not null) _window.DockChartWindow(single);
        // After docking, exactly one cell must be ordered and the primary chart pane must be
        // visible again.
        Check(_window.ChartCellOrderForTests.Count == 1
              && FindElement<Grid>(_window.Content, grid => grid.Name == "PrimaryChartPane")?.Visibility == Visibility.Visible,
            "docking the full-screen chart restores its original slot");
        _window.ApplyWorkspaceProfile(fourCharts);
        await Task.Delay(500);

        // Compares the restored grid with the saved one: layout, active cell and cells in order
        // must match. The set of docked secondary cells must equal the set seen when the grid was
        // first built.
        var restoredGrid = _window.CaptureWorkspaceProfile("Restored charts").ChartGrid;
        var savedGrid = fourCharts.ChartGrid;
        Check(restoredGrid is not null && savedGrid is not null
              && restoredGrid.Layout == savedGrid.Layout && restoredGrid.ActiveCell == savedGrid.ActiveCell
              && restoredGrid.Cells.SequenceEqual(savedGrid.Cells)
              && _window.SecondaryChartsForTests.Select(pane => pane.Cell).ToHashSet()
                  .SetEquals(secondaries.Select(pane => pane.Cell)),
            "workspace profile restores the multi-chart layout and exact scopes");

        var closeActive = FindElement<Button>(_window.Content, button =>
            AutomationProperties.GetAutomationId(button) == "chart.close.active");
        // The close button is pressed only if it is enabled, loaded and exposes an invoke pattern;
        // otherwise nothing is pressed and the gate below fails on its timeout.
        if (restoredGrid is not null && closeActive is not null && closeActive.IsEnabled && closeActive.IsLoaded
            && new ButtonAutomationPeer(closeActive).GetPattern(PatternInterface.Invoke) is IInvokeProvider closeInvoke)
        {
            closeInvoke.Invoke();
        }
        // The remaining cell ids must equal the restored ids minus the formerly active one, and a
        // different cell must now be active.
        Check(restoredGrid is not null && await UntilAsync(() =>
                _window.CaptureWorkspaceProfile("Remaining charts").ChartGrid is { } remaining
                && remaining.ActiveCell != restoredGrid.ActiveCell
                && remaining.Cells.Select(cell => cell.Id).ToHashSet()
                    .SetEquals(restoredGrid.Cells.Where(cell => cell.Id != restoredGrid.ActiveCell).Select(cell => cell.Id))),
            "the first chart's close button closes only that pane and activates a remaining chart");
        RunLog.Flush();
        _window.ApplyWorkspaceProfile(workspace);
        await Task.Delay(400);

        var menus = FindElement<MenuBar>(_window.Content, menu => menu.Name == "TerminalMenus");
        // The content must extend into the title bar, the menu bar must show exactly these seven
        // titles in order, and View may hold at most nine items.
        Check(_window.ExtendsContentIntoTitleBar && menus is not null
              && menus.Items.Select(item => item.Title).SequenceEqual(new[] { "File", "View", "Charts", "Markets", "Tools", "Window", "Help" })
              && menus.Items.Single(item => item.Title == "View").Items.Count <= 9,
            "Windows title bar presents categorized native menus");

        var navigator = _window.NavigatorForTests;
        var accountRows = navigator.AccountRowsForTests;
        // The preview state is expected to remember exactly two accounts, each listed as a
        // Navigator row.
        Check(accountRows.Count == 2 && accountRows.Count == state.RememberedAccounts.Count,
            $"Navigator lists each saved account under its broker (got {accountRows.Count})");
        var addAccount = navigator.AddAccountButtonForTests;
        Check(addAccount is not null && addAccount.IsEnabled, "Navigator ▸ Accounts carries an enabled + (Add account)");
        CaptureWindow(Path.Combine(_options.OutDir, "preview-workspace-1440x900.png"));
        if (addAccount is not null &&
            new ButtonAutomationPeer(addAccount).GetPattern(PatternInterface.Invoke) is IInvokeProvider addInvoke)
        {
            // In preview no sheet may open; instead an alert whose body mentions sample accounts
            // must appear, and it is then checked as an informational alert titled Accounts.
            addInvoke.Invoke();
            await Task.Delay(300);
            Check(_window.OpenSignInDialog is null && _window.ActiveAlert?.Body.Contains("sample accounts") == true,
                "in preview the + says sign-in needs the real terminal instead of opening a sheet");
            await CheckAlertAsync("Accounts", InfoBarSeverity.Informational);
        }

        var workspaceDrawings = _window.WorkspaceDrawings;
        if (workspaceDrawings is not null)
        {
            workspaceDrawings.SetTool(ChartDrawingTool.Trendline);
            // Begin and End both report acceptance; the trendline is placed with a press at one
            // point and a release at another, with no moves between.
            Check(workspaceDrawings.Begin(new Windows.Foundation.Point(420, 265))
                  && workspaceDrawings.End(new Windows.Foundation.Point(610, 180)),
                "chart accepts a trendline gesture");
            await Task.Delay(400);
            // The list pattern requires exactly one stored drawing with exactly two anchors.
            Check(workspaceDrawings.Drawings is [{ Anchors.Length: 2 }], "chart stores two projected anchors in data coordinates");
            CaptureWindow(Path.Combine(_options.OutDir, "preview-drawing-1440x900.png"));
            Check(workspaceDrawings.DeleteSelected() && workspaceDrawings.Drawings.Count == 0, "chart deletes the selected drawing");
            // The overlay is empty after the deletion above, which DrawingLiveChecksAsync relies
            // on because its list checks expect exactly one line.
            await DrawingLiveChecksAsync(workspaceDrawings);
            // After the extended checks the overlay must be back on the crosshair tool without
            // this suite setting it.
            Check(workspaceDrawings.Tool == ChartDrawingTool.Crosshair, "the pointer is back in hand once a shape is finished");

            // At least three Trade rows must be tracked, and the worst horizontal offset between a
            // row's columns and the header's must stay under 0.6 px.
            Check(_window.TradeRowsTrackedForTests >= 3 && _window.TradeColumnDriftForTests() < 0.6,
                $"every Trade row shares the header's columns ({_window.TradeRowsTrackedForTests} rows, worst drift {_window.TradeColumnDriftForTests():0.0} px)");

            // An order placed from the chart opens the floating ticket; order alerts stack over it.
            _window.ShowNewOrderPopup(false, "Buy Limit", "1.00000");
            await Task.Delay(500);
            Check(_window.OpenNewOrderDialogForTests is not null && !state.ShowsTradePanel,
                "a chart order opens the New Order popup and leaves the ticket undocked");
            CaptureWindow(Path.Combine(_options.OutDir, "preview-new-order-popup-1440x900.png"));
            // Three announcements for the same market action: accepted with order 42, rejected for
            // a closed market, and one with no outcome. CheckAlertAsync then expects Success,
            // Error and Warning severities, in that order.
            var action = new TradeAction(TradeKind.PlaceMarket, "", "");
            var accepted = TradeAnnouncement.For(action, TradeOutcomeDisplay.ForAccepted(42, "", "", ""), "");
            var rejected = TradeAnnouncement.For(action, TradeOutcomeDisplay.ForRejected("MARKET_CLOSED", "", ""), "");
            var unknown = TradeAnnouncement.For(action, (TradeOutcomeDisplay?)null, "");
            foreach (var announcement in new[] { accepted, rejected, unknown }) _window.OnTradeAnnounced(announcement);
            await CheckAlertAsync(accepted.Title, InfoBarSeverity.Success);
            await CheckAlertAsync(rejected.Title, InfoBarSeverity.Error);
            await CheckAlertAsync(unknown.Title, InfoBarSeverity.Warning);
            Check(_window.OpenNewOrderDialogForTests is not null, "dismissing order alerts keeps the order ticket open");
            // The ticket is closed through its own caption close button, the same way the trade
            // dialogs below are closed.
            if (_window.OpenNewOrderDialogForTests is { } ticket) DismissUsingCaption(ticket);
            await Task.Delay(400);
            Check(_window.OpenNewOrderDialogForTests is null, "the New Order caption closes the ticket");
            workspaceDrawings.SetTool(ChartDrawingTool.Crosshair);
        }

        // The colour dialog's show task is discarded, so the code carries on to the capture while
        // the dialog is open, then hides it.
        var colors = _window.BuildChartColorsDialog();
        _ = colors.ShowAsync();
        await Task.Delay(400);
        CaptureWindow(Path.Combine(_options.OutDir, "preview-chart-colors-1440x900.png"));
        colors.Hide();
        await Task.Delay(200);

        // One capture per bottom tab, with the name derived from the tab; for example "Pending
        // Orders" becomes preview-pending-orders-1440x900.png.
        foreach (string tab in new[] { "Pending Orders", "History", "Account", "News", "Calendar" })
        {
            _window.SelectBottomTab(tab);
            await Task.Delay(400);
            CaptureWindow(Path.Combine(_options.OutDir, "preview-" + tab.Replace(' ', '-').ToLowerInvariant() + "-1440x900.png"));
        }
        _window.SelectBottomTab("Positions");

        await TradingSurfaceSnapshotsAsync();

        // MScript: the installed library, the compile report and attached libraries.
        const string gateScript = "//@version=5\nindicator(\"Windows MScript Gate\", overlay=true)\nperiod = input.int(14, \"Period\")\nplot(ta.sma(close, period))\n";
        var report = ChartScripts.Compile(gateScript);
        var studies = MScriptWindow.BuiltInStudies;
        // A study counts as broken if it cannot be added, has a verdict other than "ok", lists
        // unsupported features, or compiles to a title different from its name.
        string[] broken = studies.Where(study =>
            {
                var compiled = ChartScripts.Compile(study.Source);
                return !compiled.CanAdd || compiled.Verdict != "ok" || compiled.Unsupported.Length != 0 || compiled.Title != study.Name;
            })
            .Select(study => study.Name).ToArray();
        // The library must hold at least 50 studies, unique by (category, name) pair, with none
        // broken; broken names are listed inside the brackets of the requirement text.
        Check(studies.Count >= 50 && studies.DistinctBy(study => (study.Category, study.Name)).Count() == studies.Count
              && broken.Length == 0,
            $"the installed MScript library contains {studies.Count} distinct, compilable studies with matching chart titles [{string.Join(", ", broken)}]");
        Check(report.CanAdd && report.Inputs.Any(input => input.Label == "Period")
              && ChartScripts.Builtins().Any(builtin => builtin.Name == "ta.sma"),
            "native MScript compile report, input schema and vocabulary");
        // SetLibrary returns the script with the library attached under the import path. The gate
        // expects exactly one attached library with that path, and the combined script must
        // compile.
        string libraryScript = ChartScripts.SetLibrary(
            "//@version=6\nimport Gate/Arithmetic/1 as ar\nindicator(\"Library Gate\")\nplot(ar.twice(close))",
            "Gate/Arithmetic/1",
            "//@version=6\nlibrary(\"Arithmetic\")\nexport twice(float x) => x * 2.0");
        Check(ChartScripts.AttachedLibraries(libraryScript) is [{ Path: "Gate/Arithmetic/1" }]
              && ChartScripts.Compile(libraryScript).CanAdd,
            "an attached MScript library compiles in the native engine");

        var hub = _window.OpenAlgoHub();
        await Task.Delay(500);
        Check(hub.Content.XamlRoot is not null && hub.Bounds.Width > 0, "Algo Hub opens as a native Windows workspace");
        hub.Close();

        var mscriptWindow = _window.OpenMScript();
        await Task.Delay(500);
        Check(mscriptWindow.Content.XamlRoot is not null && mscriptWindow.Bounds.Width > 0, "MScript composer opens with the native editor");
        // The helper fills the composer's editor and invokes Add to Chart. When it returns false
        // it has already recorded the failure, and the apply gates are skipped.
        if (FillAndApplyScript(mscriptWindow, gateScript))
        {
            bool applied = await UntilAsync(() => _window.IndicatorsForTests.Applied.Any(item => item.Type == "script" && item.EngineId != 0));
            Check(applied && (await ListIndicatorsAsync(chart)).Contains("Windows MScript Gate", StringComparison.Ordinal),
                "Add to Chart compiles and applies a script from the composer in one step");
            var created = _window.IndicatorsForTests.Applied.FirstOrDefault(item => item.Type == "script");
            if (created is not null)
            {
                // The engine id is kept so the update can be checked to reuse the same engine
                // instance instead of creating a new one.
                ulong engineId = created.EngineId;
                bool updated = await _window.IndicatorsForTests.UpdateScriptAsync(created,
                    gateScript.Replace("Windows MScript Gate", "Updated MScript Gate", StringComparison.Ordinal),
                    report.DefaultInputs());
                Check(updated && created.EngineId == engineId, "MScript updates the same chart instance");
                _window.IndicatorsForTests.Remove(created.LocalId);
            }
        }
        mscriptWindow.Close();

        // A separate native chart window opens for the active chart and still answers indicators.
        var floating = _window.OpenActiveChartWindow();
        if (floating is not null)
        {
            Check(await UntilAsync(() => floating.Pane.RenderedFrames > 0) && floating.Pane.CandleCount == 5000,
                "the active chart opens as a separate window even in a single-chart layout");
            // Switching the docked layout must not disturb the separate window; its host must
            // still exist and hold all 5,000 candles.
            _window.SetChartGridLayout(ChartGridLayout.Single);
            Check(floating.Pane.Host is not null && floating.Pane.CandleCount == 5000,
                "an independent chart window stays open when the docked layout changes");
            // The composer is anchored to the chart window it edits.
            var floatingScript = _window.OpenMScript(null, floating);
            await Task.Delay(350);
            if (FillAndApplyScript(floatingScript,
                    "//@version=5\nindicator(\"Window MScript Gate\", overlay=true)\nother = request.security(\"GBPUSD\", \"60\", close)\nplot(close + other * syminfo.mintick, color=color.fuchsia)\n"))
            {
                // The script asks for GBPUSD on "60"; the gate waits until the window's script
                // streams include the scope ("GBPUSD", "1h").
                bool requested = await UntilAsync(() =>
                    floating.Indicators.Applied.Any(item => item.Type == "script" && item.EngineId != 0) &&
                    floating.ScriptStreams.Scopes.Contains(("GBPUSD", "1h")));
                // The host is only queried once the request has been seen, so a timeout fails the
                // gate without listing indicators.
                var windowHost = requested ? floating.Pane.Host : null;
                Check(windowHost is not null
                      && (await ListIndicatorsAsync(windowHost)).Contains("Window MScript Gate", StringComparison.Ordinal)
                      && !_window.IndicatorsForTests.Applied.Any(item => item.Type == "script"),
                    "MScript applies to the selected chart window and requests its external timeframe");
                // A null stream status for the script's engine id is treated as the requested bars
                // having arrived.
                bool streamed = await UntilAsync(() =>
                {
                    var item = floating.Indicators.Applied.FirstOrDefault(item => item.Type == "script");
                    return item is not null && floating.ScriptStreams.Status(item.EngineId) is null;
                });
                Check(streamed, "the chart window receives bars requested by MScript");
            }
            floatingScript.Close();
            floating.Activate();
            await Task.Delay(350);
            // The separate window is activated just before capturing so CaptureWindow finds it in
            // the foreground.
            CaptureWindow(Path.Combine(_options.OutDir, "preview-chart-window-mscript.png"), floating);
            // Docking must carry the window's script back onto the main chart; all indicators are
            // then removed so later gates start clean.
            _window.DockChartWindow(floating);
            Check(await UntilAsync(() => _window.IndicatorsForTests.Applied.Any(item => item.Type == "script" && item.EngineId != 0)),
                "docking the chart window carries its MScript back to the workspace");
            _window.IndicatorsForTests.RemoveAll();
        }
        else Check(false, "the active chart opens a native window");
        _window.Activate();

        // Bar Replay and Strategy Tester each own their own native chart host and engine session.
        Check(MainWindow.Timeframes.Contains(("MN", "1mo")) && ChartScripts.WireTimeframe("1M") == "1mo"
              && ChartScripts.PineTimeframe("1m") == "1",
            "monthly and minute timeframes stay distinct on the Windows chart and in scripts");
        // The session and its JSON report are both disposed when the block ends; the report must
        // contain a "strategy" object.
        using (var backtest = new BacktestEngineSession(
                   "//@version=5\nstrategy(\"Windows strategy gate\")\nstrategy.entry(\"long\", strategy.long)", "{}", "{}"))
        using (var backtestReport = backtest.Report())
        {
            Check(backtestReport.RootElement.TryGetProperty("strategy", out var backtestStrategy)
                  && backtestStrategy.ValueKind == JsonValueKind.Object,
                "Windows opens a native headless strategy session and receives its compile report");
        }
        // Replay and tester each open their own window with a native chart. The tester is polled
        // with UntilAsync, while replay gets a fixed 500 ms.
        var replay = new BarReplayWindow(state, "EURUSD", "1mo");
        replay.Activate();
        await Task.Delay(500);
        Check(replay.Content.XamlRoot is not null && replay.ChartFrames > 0, "Bar Replay opens its own native D3D chart");
        replay.Close();
        var tester = new StrategyTesterWindow(state, "EURUSD", "1mo");
        tester.Activate();
        Check(await UntilAsync(() => tester.Content.XamlRoot is not null && tester.ChartFrames > 0),
              "Strategy Tester opens its own native D3D chart");
        tester.Close();
        _window.Activate();

        // Resize and minimize the layout while the engine is driving it.
        await StructuralCyclesAsync(chart);
    }

    /// <summary>
    /// Marks the session connected so trading surfaces are reachable, then captures the ticket and
    /// each trade dialog and verifies their suggested protection levels. It then feeds one position
    /// and one pending order through state events to check the chart overlay, the trade dial and
    /// pending-order staging, and ends with the basket cards.
    /// </summary>
    private async Task TradingSurfaceSnapshotsAsync()
    {
        var state = _window.State;
        // Make the ticket, dialogs and overlay reachable without a real broker handshake.
        state.Apply(new Sylerex.Desktop.V1.CoreEvent
        {
            SessionStatusChanged = new Sylerex.Desktop.V1.SessionStatusChanged
            {
                Status = Sylerex.Desktop.V1.SessionStatusChanged.Types.Status.Connected
            }
        });
        await Task.Delay(400);
        Check(state.IsConnectedForTrading, "snapshot harness reaches CONNECTED for trading surfaces");
        Check(!state.ShowsTradePanel, "the trade panel starts hidden (chart-first default)");
        Check(state.ShowsAssistantPanel, "Sylerex AI starts visible");

        // Ticket in the Trade panel: market first, then pending.
        state.ShowsTradePanel = true;
        await Task.Delay(300);
        CaptureWindow(Path.Combine(_options.OutDir, "preview-ticket-market-1440x900.png"));
        _window.SetTicketModeForSnapshot(true);
        await Task.Delay(400);
        CaptureWindow(Path.Combine(_options.OutDir, "preview-ticket-pending-1440x900.png"));
        _window.SetTicketModeForSnapshot(false);
        await Task.Delay(200);

        // Dialogs are built from the first sample position and the first sample pending order;
        // these are the preview sample book's entries, not the overlay orders added later.
        var position = state.Positions[0];
        await CaptureDialogAsync(TradeDialogs.BuildClose(_window, position), "preview-dialog-close-1440x900.png");
        var protection = TradeDialogs.BuildModify(_window, position, null, null, TradeDialAction.StopLoss);
        await CaptureDialogAsync(protection, "preview-dialog-modify-sltp-1440x900.png", async () =>
        {
            // A valid protection level is suggested from the position's own quote; switching
            // between the fields must keep the edits intact.
            var root = (FrameworkElement)((ContentControl)protection).Content;
            var stop = FindElement<TextBox>(root, box => AutomationProperties.GetName(box) == "Stop loss");
            var take = FindElement<TextBox>(root, box => AutomationProperties.GetName(box) == "Take profit");
            // The stop must open at the suggested draft, and the take-profit must keep the
            // position's existing value.
            Check(stop?.Text == "4668.67" && take?.Text == position.TakeProfit,
                $"SL opens with a 0.2% draft and preserves the existing TP (SL {stop?.Text}, TP {take?.Text})");
            if (stop is null || take is null) return;
            // Types a stop, clears the take-profit and moves focus between the fields; a focus
            // change must not refill the cleared field or overwrite the typed stop.
            stop.Text = "4664.50";
            take.Text = "";
            take.Focus(FocusState.Programmatic);
            await Task.Yield();
            Check(take.Text == "" && stop.Text == "4664.50", "an explicitly cleared TP stays clear and a typed SL is preserved");
            stop.Focus(FocusState.Programmatic);
            Check(stop.Text == "4664.50", "returning to an edited SL preserves the edit");
        });
        await CaptureDialogAsync(TradeDialogs.BuildCancel(_window, state.Pending[0]), "preview-dialog-cancel-1440x900.png");
        // Empty strings for both levels represent a position with no protection; both fields must
        // open with suggested values.
        var both = TradeDialogs.BuildModify(_window, position, "", "", TradeDialAction.Modify);
        await CaptureDialogAsync(both, "preview-position-protection-defaults.png", () =>
        {
            var root = (FrameworkElement)((ContentControl)both).Content;
            Check(FindElement<TextBox>(root, box => AutomationProperties.GetName(box) == "Stop loss")?.Text == "4668.67"
                  && FindElement<TextBox>(root, box => AutomationProperties.GetName(box) == "Take profit")?.Text == "4687.39",
                "Modify position opens with both missing protections suggested from the shaped live price");
            return Task.CompletedTask;
        });

        // Pending edit composer still has every ticket field.
        var pendingEdit = _window.BuildPendingEditDialog(state.Pending[0], TradeDialAction.Modify);
        await CaptureDialogAsync(pendingEdit, "preview-dialog-pending-edit-1440x900.png", async () =>
        {
            var root = (FrameworkElement)((ContentControl)pendingEdit).Content;
            var stop = FindElement<TextBox>(root, box => box.Header is "Stop Loss");
            var take = FindElement<TextBox>(root, box => box.Header is "Take Profit");
            var trigger = FindElement<TextBox>(root, box => box.Header is "Trigger price");
            // Suggested levels are 0.2% around the trigger. After the trigger is typed as 4650.00,
            // an untouched take-profit becomes 4650 × 1.002 = 4659.30, while the hand-typed stop
            // 4644.00 must stay.
            Check(stop?.Text == "4655.87" && take?.Text == "4674.53",
                "pending SL and TP default to 0.2% around the buy limit trigger");
            if (stop is null || take is null || trigger is null) return;
            stop.Text = "4644.00";
            trigger.Text = "4650.00";
            Check(await UntilAsync(() => take.Text == "4659.30") && stop.Text == "4644.00",
                "changing the trigger updates only automatically suggested levels");
        });

        var pendingTicket = TradeDialogs.BuildNewOrder(_window, false, "Sell Limit", "100");
        await CaptureDialogAsync(pendingTicket, "preview-new-pending-protection.png", async () =>
        {
            var root = (FrameworkElement)((ContentControl)pendingTicket).Content;
            var stop = FindElement<TextBox>(root, box => box.Header is "Stop Loss (blank = none)");
            var take = FindElement<TextBox>(root, box => box.Header is "Take Profit (blank = none)");
            var order = FindElement<ComboBox>(root, box => box.Header is "Type");
            // For a sell limit at 100, 0.2% places the stop at 100.2 above and the take-profit at
            // 99.8 below. DecimalStringOrder compares numerically, so "100.20" also matches.
            Check(stop is not null && take is not null
                  && DecimalStringOrder.Compare(stop.Text, "100.2") == 0
                  && DecimalStringOrder.Compare(take.Text, "99.8") == 0,
                $"a new sell limit suggests protection around its entry (SL {stop?.Text}, TP {take?.Text}, symbol {state.SelectedSymbolId}, digits {state.SymbolPricePrecision(state.SelectedSymbolId ?? "")})");
            if (stop is null || take is null || order is null) return;
            // Clearing is a manual choice: clear TP, then switch the pending side. The manual
            // blank stays blank; the untouched side is reversed.
            take.Text = "";
            // Selecting type index 0 switches the pending side. The automatic stop must flip to
            // 99.8, and the take-profit cleared by hand must stay empty.
            order.SelectedIndex = 0;
            Check(await UntilAsync(() => DecimalStringOrder.Compare(stop.Text, "99.8") == 0)
                && take.Text == "",
                "changing the pending side reverses automatic levels and keeps manual clears");
        });
        state.ShowsTradePanel = false;

        // Overlay projects every position/pending line on the chart.
        state.SelectedSymbolId = "XAUUSD";
        await Task.Delay(300);
        _window.ChartHostForTests?.Enqueue(engine => ChartEngineInterop.mfx_engine_set_price_range(engine, 4650, 4705));
        // One live-shaped position and one BUY LIMIT pending go through the same state events a
        // daemon frame uses.
        string symbolId = state.SelectedSymbolId;
        // The book is kept in a local because BasketCardsAsync builds on it and finally re-applies
        // it to restore the single-position book.
        var book = new Sylerex.Desktop.V1.PositionBookChanged { AccountCurrency = "USD" };
        book.Positions.Add(new Sylerex.Desktop.V1.PositionDisplay
        {
            PositionId = "overlay_pos_1", ActionOrderId = "overlay_ord_1",
            SymbolId = symbolId, Direction = "LONG", OpenVolume = "0.25",
            AveragePrice = "4670.50", StopLoss = "4661.00", TakeProfit = "4693.00",
            UnrealizedPnl = "12.50"
        });
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { PositionBookChanged = book });
        var pending = new Sylerex.Desktop.V1.PendingOrdersChanged();
        pending.Items.Add(new Sylerex.Desktop.V1.PendingOrderDisplay
        {
            PendingOrderId = "overlay_pord_1", SymbolId = symbolId,
            Side = "SIDE_BUY", OrderType = "ORDER_TYPE_LIMIT", Volume = "0.10",
            TriggerPrice = "4665.00"
        });
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { PendingOrdersChanged = pending });
        await Task.Delay(900); // >500 ms debounce
        // −1 stands for a missing overlay. At least three lines are expected, such as the position
        // with its stop and target and the pending entry.
        int lines = _window.TradeOverlayForTests?.VisibleLineCount ?? -1;
        _result["overlayLines"] = lines;
        Check(lines >= 3, $"chart overlay projects position/SL/TP/pending lines (got {lines})");

        // Every tag must start at least 10 px in and end before half the plot width; the tag count
        // must also equal the visible line count.
        IReadOnlyList<(string Id, double Left, double Right)> tags =
            _window.TradeOverlayForTests?.TagSpansForTests ?? Array.Empty<(string, double, double)>();
        double half = _window.ChartPlotWidthForTests / 2.0;
        Check(tags.Count == lines && tags.All(tag => tag.Left >= 10
              && tag.Right > tag.Left && tag.Right < half),
            $"every level tag sits in the chart's left half (got {string.Join(", ", tags.Select(tag => $"{tag.Id} {tag.Left:0}-{tag.Right:0}"))} of {half * 2:0})");
        CaptureWindow(Path.Combine(_options.OutDir, "preview-chart-overlay-1440x900.png"));

        // Position line → round trade dial.
        Check(_window.TradeOverlayForTests?.OpenTradeDial("position-overlay_pos_1", 600) == true,
            "an authoritative position line opens the trade dial");
        await Task.Delay(500);
        CaptureWindow(Path.Combine(_options.OutDir, "preview-trade-dial-1440x900.png"));
        _window.TradeOverlayForTests?.DismissTradeDial();

        // A pending entry opens the same dial, and drag-to-stage/confirm/cancel walks the
        // lifecycle.
        var overlay = _window.TradeOverlayForTests;
        if (overlay is not null)
        {
            Check(overlay.OpenTradeDial("pending-overlay_pord_1", 480),
                "a pending limit entry opens the round trade dial");
            await Task.Delay(500);
            CaptureWindow(Path.Combine(_options.OutDir, "preview-pending-limit-dial.png"));
            overlay.DismissTradeDial();

            // A buy limit may not sit above the market: Set refuses it and keeps the order.
            Check(overlay.StageForTests("pending-overlay_pord_1", 4690) && overlay.StagedLineForTests == "pending-overlay_pord_1",
                "a dragged pending order stays staged at the drop");
            await Task.Delay(400);
            Check(overlay.ConfirmationShownForTests && overlay.ConfirmationTextForTests.StartsWith("4690.00", StringComparison.Ordinal),
                $"the staged level offers Set and Cancel beside the line (got '{overlay.ConfirmationTextForTests}')");
            string refused = overlay.SetStagedForTests();
            Check(refused.Contains("must stay below the bid", StringComparison.Ordinal) && state.Pending.Count == 1,
                $"Set refuses a buy limit above the market and keeps the order (got '{refused}')");

            // A valid level starts the cancel-then-replace request; Cancel restores the line.
            Check(overlay.StageForTests("pending-overlay_pord_1", 4660), "the staged pending order can be dragged again");
            await Task.Delay(500);
            CaptureWindow(Path.Combine(_options.OutDir, "preview-chart-pending-drag-1440x900.png"));
            string submitted = overlay.SetStagedForTests();
            Check(submitted.Contains("could not be submitted", StringComparison.Ordinal),
                $"Set on a valid level starts the cancel-then-replace request (got '{submitted}')");
            // Cancelling the staged move must clear the staged line and hide the confirmation.
            overlay.CancelStagedForTests();
            await Task.Delay(300);
            Check(overlay.StagedLineForTests is null && !overlay.ConfirmationShownForTests,
                "Cancel returns the pending order to its delivered level");
        }
        await _window.ShowChartMenuForTestsAsync(new Windows.Foundation.Point(360, 150));
        await Task.Delay(600);
        CaptureWindow(Path.Combine(_options.OutDir, "preview-chart-menu-1440x900.png"));
        // Closes every popup on the window's XAML root, including the chart context menu, before
        // the next step.
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(_window.Content.XamlRoot))
            popup.IsOpen = false;
        await Task.Delay(200);

        // Returns the engine to automatic price scaling, undoing the fixed 4650 to 4705 range set
        // for the overlay.
        _window.ChartHostForTests?.Enqueue(ChartEngineInterop.mfx_engine_reset_auto_price);

        // Exposure baskets: the trade strip cards first, then the Symbol Baskets window.
        await BasketCardsAsync(book);

        // Shows the dialog without awaiting it, captures after 800 ms, runs the optional field
        // checks while it is open, and dismisses it through the caption. The show task must then
        // have completed with ContentDialogResult.None, meaning no trading button was chosen.
        async Task CaptureDialogAsync(ContentDialog dialog, string name, Func<Task>? checkFields = null)
        {
            var shown = dialog.ShowAsync();
            await Task.Delay(800);
            CaptureWindow(Path.Combine(_options.OutDir, name));
            if (checkFields is not null) await checkFields();
            DismissUsingCaption(dialog);
            await Task.Delay(400);
            Check(shown.Status == Windows.Foundation.AsyncStatus.Completed && shown.GetResults() == ContentDialogResult.None,
                name + " dismisses without choosing a trading action");
        }
    }

    /// <summary>
    /// Renders the two-side exposure cards twice: in the compact trade strip and in the Symbol
    /// Baskets window. Sign, symbol-derived price digits, exact volume digits and two-decimal
    /// account P/L are the required formatting invariants.
    /// </summary>
    private async Task BasketCardsAsync(Sylerex.Desktop.V1.PositionBookChanged book)
    {
        var state = _window.State;
        // A clone is extended with exposures so the original book can be re-applied unchanged at
        // the end.
        var preview = book.Clone();
        preview.Exposures.Add(new Sylerex.Desktop.V1.SymbolExposure
        {
            SymbolId = "XAUUSD", PositionCount = 2, LongVolume = "0.123400000", ShortVolume = "0.02340000",
            NetVolume = "0.100000000", AverageLongPrice = "4670.512398", AverageShortPrice = "4673.479935",
            BreakevenPrice = "4672.1879312323", UnrealizedPnl = "123.45678901"
        });
        preview.Exposures.Add(new Sylerex.Desktop.V1.SymbolExposure
        {
            SymbolId = "EURUSD", PositionCount = 2, LongVolume = "0.002500000", ShortVolume = "0.002500000",
            NetVolume = "0.00000000", AverageLongPrice = "1.154321098", AverageShortPrice = "1.154203193",
            UnrealizedPnl = "-7.99990"
        });
        // A basket rule for XAUUSD at version 1. The same object is mutated and re-sent later with
        // a valuation, and finally with Deleted set.
        var basket = new Sylerex.Desktop.V1.BasketState
        {
            BasketId = "preview-basket", Version = 1, Status = "ACTIVE",
            Rule = new Sylerex.Desktop.V1.BasketRule { SymbolId = "XAUUSD", CloseAbovePrice = "4700.0099" }
        };
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { PositionBookChanged = preview });
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { BasketStateChanged = new() { Basket = basket } });
        await Task.Delay(350);

        var gold = BasketCard(_window.Content, "XAUUSD");
        var eur = BasketCard(_window.Content, "EURUSD");
        // Gold uses two price digits, so 4672.1879312323 becomes 4672.19, the P/L 123.45678901
        // becomes +123.46 and the long volume keeps its exact digits, 0.1234. The EUR card shows
        // 1.15432, marks equal sides as Hedged and renders −7.99990 with the minus sign as −8.00.
        Check(gold is not null && ShowsText(gold, "4672.19") && ShowsText(gold, "+123.46") && ShowsText(gold, "0.1234")
              && eur is not null && ShowsText(eur, "1.15432") && ShowsText(eur, "Hedged") && ShowsText(eur, "−8.00"),
            "basket cards align their figures using symbol price digits, exact lot digits and two-decimal P/L");

        var liveTick = preview.Clone();
        liveTick.Exposures[0].UnrealizedPnl = "124.884201";
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { PositionBookChanged = liveTick });
        // The card found after the update must be the same object as before (reference equality),
        // so the P/L changed in place instead of the card being rebuilt.
        Check(gold is not null && BasketCard(_window.Content, "XAUUSD") == gold && ShowsText(gold, "+124.88"),
            "basket P/L refreshes without rebuilding the card or losing its scroll position");

        // A basket with its own valuation; the trade strip keeps showing the live symbol exposure.
        basket.Version += 1;
        basket.ValuationAvailable = true;
        basket.LongVolume = "0.095000000";
        basket.ShortVolume = "0.020000000";
        basket.NetVolume = "0.075000000";
        basket.AverageLongPrice = "4670.512398";
        basket.AverageShortPrice = "4673.479935";
        basket.BreakevenPrice = "4671.198765432";
        basket.UnrealizedPnl = "121.884201";
        basket.AccountCurrency = state.AccountCurrency;
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { BasketStateChanged = new() { Basket = basket } });
        // The strip must keep the symbol exposure values, 4672.19 and +124.88, rather than the
        // basket's own 4671.20 and +121.88.
        Check(gold is not null && ShowsText(gold, "4672.19") && ShowsText(gold, "+124.88"),
            "the trade strip preserves live symbol exposure when a basket has its own valuation");
        CaptureWindow(Path.Combine(_options.OutDir, "preview-basket-strip.png"));

        var manager = _window.OpenBaskets("XAUUSD");
        await Task.Delay(450);
        var managerGold = BasketCard(manager.Content, "XAUUSD");
        // The manager shows the basket valuation: 4671.198765432 becomes 4671.20, 121.884201
        // becomes +121.88 and 0.075000000 becomes 0.075. The EUR card must still be present.
        Check(managerGold is not null && ShowsText(managerGold, "4671.20") && ShowsText(managerGold, "+121.88")
              && ShowsText(managerGold, "0.075") && BasketCard(manager.Content, "EURUSD") is not null,
            "Symbol Baskets uses the same card and decimal formatting as the trade strip");
        CaptureWindow(Path.Combine(_options.OutDir, "preview-symbol-baskets.png"), manager);
        RunLog.Flush();
        manager.Close();
        _window.Activate();
        // Deletes the basket and re-applies the original book, leaving the state as it was before
        // the basket checks.
        state.Apply(new Sylerex.Desktop.V1.CoreEvent
        {
            BasketStateChanged = new() { Basket = basket, Deleted = true }
        });
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { PositionBookChanged = book });
    }

    /// <summary>
    /// Snapshot mode for one secondary window. The spec is "name" or "name:tab", and the selected
    /// window is brought to the front before capturing.
    /// </summary>
    private async Task SnapshotSecondaryWindowAsync(string spec, string path)
    {
        var state = _window.State;
        // Splits on the first colon only; for example "algo:My Bots" gives the window "algo" and
        // the tab "My Bots".
        var parts = spec.Split(':', 2);
        string? tab = parts.Length > 1 ? parts[1] : null;
        state.Apply(new Sylerex.Desktop.V1.CoreEvent
        {
            SessionStatusChanged = new Sylerex.Desktop.V1.SessionStatusChanged
            {
                Status = Sylerex.Desktop.V1.SessionStatusChanged.Types.Status.Connected
            }
        });
        await Task.Delay(300);
        Microsoft.UI.Xaml.Window window;
        switch (parts[0])
        {
            // The algo hub is seeded with preview data and opens a bot. The "My Bots" tab
            // additionally opens a deployment.
            case "algo":
                var hub = _window.OpenAlgoHub();
                state.SeedPreviewAlgo();
                hub.OpenBot("gold-trend");
                if (tab is not null) hub.SelectTab(tab);
                if (tab == "My Bots") hub.OpenDeployment("dep-002");
                window = hub;
                break;
            case "baskets":
                SeedPreviewBaskets(state);
                window = _window.OpenBaskets("XAUUSD");
                break;
            case "mscript":
                var composer = _window.OpenMScript();
                if (tab is not null) composer.SelectTab(tab);
                window = composer;
                break;
            // The tester is built here rather than opened through the main window, so the theme is
            // applied and the window activated explicitly.
            case "tester":
                var tester = new StrategyTesterWindow(state, state.SelectedSymbolId ?? "XAUUSD", state.TimeframeWire);
                ThemeManager.Apply(state.ThemeMode, tester);
                if (tab is not null) tester.SelectTab(tab);
                tester.Activate();
                window = tester;
                break;
            // For an unknown window name, only a log line is written and no capture is taken; the
            // caller still exits with 0.
            default:
                RunLog.Line("unknown --snapshot-window " + spec);
                return;
        }
        await Task.Delay(1800);
        // Only this window is being captured, so bring it to the front.
        window.Activate();
        // Activation alone may not bring the window to the front, so it is also forced into the
        // foreground; CaptureWindow skips any window that is not in front.
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
        await Task.Delay(600);
        CaptureWindow(path, window);
    }

    /// <summary>
    /// Builds a small hedged sample with two XAUUSD and two EURUSD positions, matching exposures
    /// and one active basket over the two gold positions, and feeds them through the same state
    /// events used at runtime.
    /// </summary>
    private static void SeedPreviewBaskets(TerminalState state)
    {
        var book = new Sylerex.Desktop.V1.PositionBookChanged { AccountCurrency = "USD" };
        foreach (var (id, symbol, side, volume, average, pnl) in new[]
        {
            ("mock_pos_101", "XAUUSD", "LONG", "0.1234", "4670.51", "96.20"),
            ("mock_pos_102", "XAUUSD", "SHORT", "0.0234", "4673.48", "25.65"),
            ("mock_pos_103", "EURUSD", "LONG", "0.0025", "1.15432", "-3.99"),
            ("mock_pos_104", "EURUSD", "SHORT", "0.0025", "1.15420", "-4.01")
        })
            book.Positions.Add(new Sylerex.Desktop.V1.PositionDisplay
            {
                PositionId = id, ActionOrderId = id, SymbolId = symbol, Direction = side,
                OpenVolume = volume, AveragePrice = average, UnrealizedPnl = pnl
            });
        book.Exposures.Add(new Sylerex.Desktop.V1.SymbolExposure
        {
            SymbolId = "XAUUSD", PositionCount = 2,
            LongVolume = "0.123400000", ShortVolume = "0.02340000", NetVolume = "0.100000000",
            AverageLongPrice = "4670.512398", AverageShortPrice = "4673.479935", BreakevenPrice = "4672.1879312323",
            UnrealizedPnl = "121.88420"
        });
        book.Exposures.Add(new Sylerex.Desktop.V1.SymbolExposure
        {
            SymbolId = "EURUSD", PositionCount = 2, LongVolume = "0.002500000", ShortVolume = "0.002500000",
            NetVolume = "0.00000000", AverageLongPrice = "1.154321098", AverageShortPrice = "1.154203193",
            UnrealizedPnl = "-7.99990"
        });
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { PositionBookChanged = book });
        var basket = new Sylerex.Desktop.V1.BasketState
        {
            BasketId = "preview-basket", Version = 1, Status = "ACTIVE",
            Rule = new Sylerex.Desktop.V1.BasketRule
            {
                SymbolId = "XAUUSD", CloseAbovePrice = "4700.0099",
                StopLossMoney = "250", TrailingDistance = "300"
            }
        };
        // The rule names exactly the two XAUUSD position ids, so the basket covers the long and
        // short gold positions.
        basket.Rule.PositionIds.AddRange(new[] { "mock_pos_101", "mock_pos_102" });
        state.Apply(new Sylerex.Desktop.V1.CoreEvent { BasketStateChanged = new() { Basket = basket } });
    }

    /// <summary>
    /// Resizes through three sizes, ending at 1440×900, the size named in the capture files. Each
    /// resize must produce new frames within 650 ms. A minimize and restore must be followed by
    /// frames during a 600 ms window, and the last frame time must be sane.
    /// </summary>
    private async Task StructuralCyclesAsync(ChartHost chart)
    {
        var appWindow = _window.AppWindow;
        bool resizeOk = true;
        foreach (var (width, height) in new[] { (1100, 760), (1580, 980), (1440, 900) })
        {
            long before = chart.FramesRendered;
            appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            await Task.Delay(650);
            // The &= keeps one failure across all three resizes, so a single gate reports whether
            // any resize stopped rendering.
            resizeOk &= chart.FramesRendered > before;
        }
        Check(resizeOk, "resize cycles keep the surface alive");

        // Minimize and restore are tested only when the window uses an overlapped presenter.
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.Minimize();
            await Task.Delay(700);
            presenter.Restore();
            await Task.Delay(900);
            long before = chart.FramesRendered;
            await Task.Delay(600);
            Check(chart.FramesRendered > before, "minimize/restore keeps the surface alive");
        }

        // The last frame time must be positive and under 250 ms; it is recorded rounded to two
        // decimals.
        float ms = chart.LastFrameMs;
        Check(ms > 0f && ms < 250f, $"frame clock sane ({chart.LastFrameMs:0.0} ms)");
        _result["lastFrameMs"] = Math.Round(chart.LastFrameMs, 2);
    }

    private async Task WaitForFramesAsync()
    {
        // Polls every 100 ms for up to 10 s. On timeout, a failure is recorded, but the caller
        // carries on.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            if (_window.ChartHostForTests is { FramesRendered: > 0 }) return;
            await Task.Delay(100);
        }
        Check(false, "chart host produced frames");
    }

    /// <summary>
    /// The lambda runs when the chart host processes its queue, so the returned task completes only
    /// then. TrySetResult keeps a repeated callback from throwing.
    /// </summary>
    private static Task<string> ListIndicatorsAsync(ChartHost chart)
    {
        var tcs = new TaskCompletionSource<string>();
        chart.Enqueue(engine =>
        {
            var ptr = ChartEngineInterop.mfx_engine_list_indicators(engine);
            // A null engine pointer yields "[]". Otherwise the UTF-8 string is copied into managed
            // memory and the native buffer is freed afterwards through the engine's own free
            // function.
            string indicators = ptr != nint.Zero ? Marshal.PtrToStringUTF8(ptr) ?? "[]" : "[]";
            if (ptr != nint.Zero) ChartEngineInterop.mfx_string_free(ptr);
            tcs.TrySetResult(indicators);
        });
        return tcs.Task;
    }

    /// <summary>
    /// Locates the editor and the Add to Chart button by automation id. It returns false after
    /// recording a failure when either is missing or the button cannot be invoked, and true once
    /// the button has been pressed.
    /// </summary>
    private bool FillAndApplyScript(MScriptWindow window, string source)
    {
        var editor = FindElement<RichEditBox>(window.Content,
            element => AutomationProperties.GetAutomationId(element) == "mscript.source");
        var apply = FindElement<Button>(window.Content,
            element => AutomationProperties.GetAutomationId(element) == "mscript.apply");
        if (editor is null || apply is null)
        {
            Check(false, "MScript exposes a source editor and Add to Chart");
            return false;
        }
        // Replaces the whole editor document with the source before checking whether Add to Chart
        // is enabled.
        editor.Document.SetText(Microsoft.UI.Text.TextSetOptions.None, source);
        if (!apply.IsEnabled || new ButtonAutomationPeer(apply).GetPattern(PatternInterface.Invoke)
                is not IInvokeProvider invoke)
        {
            Check(false, "the MScript composer enables Add to Chart for editable source");
            return false;
        }
        invoke.Invoke();
        return true;
    }

    private void DismissUsingCaption(ContentDialog dialog)
    {
        // Searches every open popup on the dialog's XAML root for the first button with the
        // dismiss automation id.
        var caption = VisualTreeHelper.GetOpenPopupsForXamlRoot(dialog.XamlRoot)
            .Select(popup => FindElement<Button>(popup.Child, b =>
                AutomationProperties.GetAutomationId(b) == "dialog.dismiss"))
            .FirstOrDefault(button => button is not null);
        Check(caption?.IsLoaded == true && caption.IsEnabled, $"{dialog.Title} has a title-bar close button");
        // When the caption button is found, it is pressed through automation. Otherwise the dialog
        // is hidden from code, so the dialog still closes while the gate above records the missing
        // button.
        if (caption is not null) new ButtonAutomationPeer(caption).Invoke();
        else dialog.Hide();
    }

    /// <summary>
    /// Depth-first, pre-order search: the root is tested first, then each child subtree in index
    /// order, and the first match wins. A null root returns null.
    /// </summary>
    private static T? FindElement<T>(DependencyObject? root, Func<T, bool> matches) where T : DependencyObject
    {
        if (root is T target && matches(target)) return target;
        for (int i = 0; root is not null && i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            if (FindElement(VisualTreeHelper.GetChild(root, i), matches) is { } child) return child;
        }
        return null;
    }

    /// <summary>
    /// Polls up to 80 times at 100 ms intervals, about 8 s, then returns the condition's value from
    /// one final evaluation.
    /// </summary>
    private static async Task<bool> UntilAsync(Func<bool> done)
    {
        for (int attempt = 0; attempt < 80 && !done(); attempt++) await Task.Delay(100);
        return done();
    }

    private async Task CheckAlertAsync(string title, InfoBarSeverity severity)
    {
        // Waits for an alert with a native window handle and the expected title. If none appears,
        // a failure is recorded and any other alert is dismissed.
        bool opened = await UntilAsync(() => _window.ActiveAlert is { Handle: not 0 } && _window.ActiveAlert.Title == title);
        var alert = _window.ActiveAlert;
        if (!opened || alert is null)
        {
            Check(false, "alert opens: " + title);
            alert?.Dismiss();
            return;
        }
        nint alertHandle = alert.Handle;
        // The alert centres over the terminal window.
        GetWindowRect(WinRT.Interop.WindowNative.GetWindowHandle(_window), out var bounds);
        GetWindowRect(alertHandle, out var alertBounds);
        // Signed offset between the centres of the two windows. For example, an alert spanning
        // 100–300 over a window spanning 0–400 gives (100 + 300 − 0 − 400) / 2 = 0.
        int dx = (alertBounds.Left + alertBounds.Right - bounds.Left - bounds.Right) / 2;
        int dy = (alertBounds.Top + alertBounds.Bottom - bounds.Top - bounds.Bottom) / 2;
        Check(Math.Abs(dx) < 3 && Math.Abs(dy) < 3 && alert.Severity == severity,
            $"centered {severity} alert: {title} (offset {dx}, {dy} px)");
        // Only Success and Error alerts are saved as images, named after the severity; the
        // rectangle is read again for the bitmap size.
        bool capture = GetWindowRect(alertHandle, out var rect)
            && severity is InfoBarSeverity.Success or InfoBarSeverity.Error;
        if (capture)
        {
            using var bitmap = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                nint hdc = graphics.GetHdc();
                try
                {
                    PrintWindow(alertHandle, hdc, 2);
                }
                finally { graphics.ReleaseHdc(hdc); }
            }
            bitmap.Save(Path.Combine(_options.OutDir, $"preview-order-{severity}.png"), ImageFormat.Png);
        }
        alert.Dismiss();
        // The alert counts as closed once the active alert is no longer this instance.
        bool closed = await UntilAsync(() => alert != _window.ActiveAlert);
        Check(closed, "dismissed " + title);
    }

    /// <summary>
    /// The count is read on the host's queue like the indicator list and widened to long for the
    /// checks.
    /// </summary>
    private static Task<long> EngineCandleCountAsync(ChartHost chart)
    {
        var tcs = new TaskCompletionSource<long>();
        chart.Enqueue(engine => tcs.TrySetResult((long)ChartEngineInterop.mfx_engine_candle_count(engine)));
        return tcs.Task;
    }

    // ---- window capture ------------------------------------------------------------------

    private void CaptureWindow(string path, Microsoft.UI.Xaml.Window? window = null)
    {
        // CopyFromScreen copies whatever is visible on screen, so a window that is not in the
        // foreground is skipped with a log line instead of capturing the window on top of it.
        var handle = WinRT.Interop.WindowNative.GetWindowHandle(window ?? _window);
        if (handle != GetForegroundWindow())
        {
            RunLog.Line("skipped " + Path.GetFileName(path) + " while the terminal window was inactive");
            return;
        }
        if (!GetWindowRect(handle, out var rect))
        {
            Check(false, "GetWindowRect for " + Path.GetFileName(path));
            return;
        }
        int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, new Size(width, height));
        }
        // Focus is checked again after the copy, and the image is dropped if another window came
        // to the front in the meantime.
        if (handle != GetForegroundWindow()) return;
        bitmap.Save(path, ImageFormat.Png);
        RunLog.Line($"captured {Path.GetFileName(path)} ({width}x{height})");
    }

    // ---- helpers -------------------------------------------------------------------------

    internal static Windows.Foundation.Point At(double x, double y) => new(x, y);

    /// <summary>
    /// Each of the four coordinates must lie within 1.5 px; for example, (200.8, 299.1, 480, 300)
    /// counts as near (200, 300, 480, 300).
    /// </summary>
    internal static bool LineNear((double, double, double, double, bool) line, double x1, double y1, double x2, double y2) =>
        Math.Abs(line.Item1 - x1) < 1.5 && Math.Abs(line.Item2 - y1) < 1.5
        && Math.Abs(line.Item3 - x2) < 1.5 && Math.Abs(line.Item4 - y2) < 1.5;

    /// <summary>
    /// Cards are found by the automation id "basket.card." followed by the symbol id, in whatever
    /// root is given.
    /// </summary>
    internal static Border? BasketCard(DependencyObject root, string symbol) =>
        FindElement<Border>(root, element => AutomationProperties.GetAutomationId(element) == "basket.card." + symbol);

    /// <summary>
    /// Matches only a TextBlock whose whole text equals the value, so "4672.19" does not match
    /// "4672.190".
    /// </summary>
    internal static bool ShowsText(DependencyObject root, string value) =>
        FindElement<TextBlock>(root, element => element.Text == value) is not null;

    /// <summary>
    /// Sequential layout matching Win32 RECT, filled by GetWindowRect in screen pixels; width and
    /// height are Right − Left and Bottom − Top.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }
}
