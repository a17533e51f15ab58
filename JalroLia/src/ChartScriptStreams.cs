/*
 * Tracks the extra symbol and timeframe bar series that applied chart scripts ask for, and feeds
 * matching bars into the chart engine. Poll reads the applied script indicators and drops all
 * state for any whose parameters changed. It then queues engine work to read requests and alerts,
 * and hands the results back through the dispatcher, where each request is resolved against the
 * known symbols. Apply pushes one bar series to every resolved request on the same symbol and
 * timeframe that has not already received that exact series. Reset bumps a generation counter so
 * that a poll still in flight discards its result.
 */
using Sylerex.Desktop.V1;
using Microsoft.UI.Dispatching;
using System.Text.Json.Nodes;

namespace JalroLia;

internal sealed class ChartScriptStreams
{
    /// <summary>
    /// Parameters last seen per engine id. They are compared with != on JsonObject, which is a
    /// reference comparison, so a new Params instance counts as a change even if its content is
    /// identical.
    /// </summary>
    private readonly Dictionary<ulong, JsonObject> _parameters = new();
    /// <summary>
    /// Every request gathered across polls. A request stays here until its indicator is invalidated
    /// or Reset runs.
    /// </summary>
    private readonly HashSet<ScriptRequest> _requests = new();
    /// <summary>
    /// Requests whose symbol and timeframe could be mapped. This is cleared and rebuilt from
    /// _requests on every completed poll.
    /// </summary>
    private readonly Dictionary<ScriptRequest, (string SymbolId, string Timeframe)> _resolved = new();
    /// <summary>
    /// The last series pushed per request, so that Apply can skip a series the request has already
    /// received.
    /// </summary>
    private readonly Dictionary<ScriptRequest, BarSeriesChanged> _sent = new();
    /// <summary>
    /// True while one engine round trip is pending. Further Poll calls return early until it
    /// completes or Reset runs.
    /// </summary>
    private bool _polling;
    private int _generation;

    internal IEnumerable<(string SymbolId, string Timeframe)> Scopes => _resolved.Values;

    /// <summary>
    /// A request that could not be resolved takes priority and reports unavailable. A resolved
    /// request with no bars yet reports waiting. Otherwise the result is null, which also covers an
    /// indicator with no requests at all.
    /// </summary>
    internal string? Status(ulong indicator)
    {
        if (_requests.Any(request => request.Indicator == indicator && !_resolved.ContainsKey(request)))
        {
            return "Requested symbol or timeframe unavailable";
        }
        return _resolved.Keys.Any(request => request.Indicator == indicator && !_sent.ContainsKey(request))
            ? "Waiting for bars" : null;
    }

    internal void Poll(
        ChartHost chart,
        IndicatorManager manager,
        DispatcherQueue dispatcher,
        IReadOnlyDictionary<string, string> symbols,
        Action changed,
        Action<ScriptAlert> alert)
    {
        if (_polling) return;
        var applied = manager.Applied
            .Where(item => item.Type == "script" && item.EngineId != 0)
            .ToDictionary(item => item.EngineId, item => item.Params);
        // An indicator is invalid when it is no longer applied (the lookup then gives null) or
        // when its Params object is a different instance.
        var invalid = _parameters.Where(old => old.Value != applied.GetValueOrDefault(old.Key)).Select(static old => old.Key).ToHashSet();
        if (invalid.Count > 0)
        {
            _requests.RemoveWhere(request => invalid.Contains(request.Indicator));
            foreach (ScriptRequest request in _resolved.Keys.Where(request => invalid.Contains(request.Indicator)).ToArray())
                _resolved.Remove(request);
            foreach (ScriptRequest request in _sent.Keys.Where(request => invalid.Contains(request.Indicator)).ToArray())
                _sent.Remove(request);
        }
        // The snapshot is replaced wholesale, so the next poll compares against exactly the
        // current applied set.
        _parameters.Clear();
        foreach ((ulong engineId, JsonObject? parameters) in applied) _parameters.Add(engineId, parameters);
        // With no scripts applied, the engine round trip is skipped, and the change callback fires
        // only if something was just dropped.
        if (applied.Count == 0)
        {
            if (invalid.Count > 0) changed();
            return;
        }
        _polling = true;
        // The generation is captured now, so the dispatcher callback can tell whether Reset ran
        // while the engine work was queued.
        int generation = _generation;
        chart.Enqueue(engine =>
        {
            ScriptRequest[] requests = [];
            ScriptAlert[] alerts = [];
            // A decode failure is logged and leaves both arrays empty. The dispatcher step still
            // runs, which clears _polling.
            try
            {
                requests = ChartScripts.Requests(engine);
                alerts = ChartScripts.Alerts(engine);
            }
            catch (System.Text.Json.JsonException)
            {
                RunLog.Line("Could not decode MScript series requests or alerts");
            }
            dispatcher.TryEnqueue(() =>
            {
                // A stale result after Reset is discarded. _polling was already cleared by Reset.
                if (generation != _generation) return;
                _polling = false;
                KeyValuePair<ScriptRequest, (string, string)>[] before = _resolved.ToArray();
                int count = _requests.Count;
                // Requests are filtered against this poll's applied snapshot, so requests from
                // indicators removed in the meantime are not added.
                _requests.UnionWith(requests.Where(request => applied.ContainsKey(request.Indicator)));
                _resolved.Clear();
                foreach (ScriptRequest request in _requests)
                {
                    // Any prefix up to the last colon is dropped: "EX:ABC" becomes "ABC". With no
                    // colon, LastIndexOf returns -1 and the whole string is kept.
                    string symbol = request.Symbol[(request.Symbol.LastIndexOf(':') + 1)..];
                    if (symbols.TryGetValue(symbol, out string? symbolId))
                    {
                        string? timeframe = ChartScripts.WireTimeframe(request.Timeframe);
                        if (timeframe is not null) _resolved[request] = (symbolId, timeframe);
                    }
                }
                // The callback fires if the request set grew, if anything was invalidated, or if
                // the rebuilt mapping differs entry by entry, in enumeration order, from the one
                // before.
                if (count != _requests.Count || invalid.Count > 0 || !before.SequenceEqual(_resolved)) changed();
                // Alerts from indicators that are not in the applied snapshot are dropped.
                foreach (ScriptAlert current in alerts.Where(item => applied.ContainsKey(item.Indicator))) alert(current);
            });
        });
    }

    /// <summary>
    /// Returns true only when at least one matching request receives its first series. Resending to
    /// a request that already had bars returns false.
    /// </summary>
    internal bool Apply(ChartHost chart, BarSeriesChanged bars)
    {
        ScriptRequest[] matching = _resolved.Where(pair => pair.Value.SymbolId == bars.SymbolId
            && pair.Value.Timeframe == bars.Timeframe && (!_sent.TryGetValue(pair.Key, out BarSeriesChanged? previous) || !previous.Equals(bars)))
            .Select(static pair => pair.Key).ToArray();
        // An empty series, or one with no resolved request waiting for it, sends nothing.
        if (matching.Length == 0 || bars.Bars.Count == 0) return false;
        ChartEngineInterop.CCandle[] candles = ChartSeriesMapping.ToCandles(bars);
        if (candles.Length == 0) return false;
        bool changed = matching.Any(request => !_sent.ContainsKey(request));
        // The series is recorded as sent before the engine work runs, so a repeat call with an
        // equal series is skipped right away.
        foreach (ScriptRequest request in matching) _sent[request] = bars;
        chart.Enqueue(engine =>
        {
            // The same candles array is passed for each matching request.
            foreach (ScriptRequest request in matching) ChartScripts.SetSeries(engine, request, candles);
        });
        return changed;
    }

    internal void Reset()
    {
        _generation++;
        _polling = false;
        _parameters.Clear();
        _requests.Clear();
        _resolved.Clear();
        _sent.Clear();
    }
}
