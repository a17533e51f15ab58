/*
 * Keeps the list of indicators applied to the current symbol, saves it to a per-symbol JSON file
 * in the state directory, and mirrors it into the chart engine through queued actions. Engine ids
 * come back on the UI dispatcher; until then an instance's EngineId stays 0, and several paths use
 * that 0 to mean "not adopted yet". LoadFor saves the outgoing symbol's list before it loads the
 * new one. Each change that runs to completion raises Changed.
 */
using System.Text.Json.Nodes;
using JalroLia.State;
using Microsoft.UI.Dispatching;

namespace JalroLia;

// Per-symbol indicator lifecycle: engine ownership, per-symbol file, replay.
internal sealed class IndicatorManager
{
    internal static readonly IndicatorCatalog Catalog = IndicatorCatalog.Load();

    readonly string? _stateDir;
    readonly Func<ChartHost?> _chart;
    readonly DispatcherQueue _dispatcher;
    readonly Func<JsonObject>? _scriptHost;
    /// <summary>
    /// This list, not the engine, is the record of what is applied, so engine callbacks check that
    /// an instance is still in it before adopting an id.
    /// </summary>
    readonly List<AppliedIndicator> _applied = [];
    string _symbol = "";

    internal event Action? Changed;
    internal IReadOnlyList<AppliedIndicator> Applied => _applied;

    internal IndicatorManager(string? stateDir, Func<ChartHost?> chart, DispatcherQueue dispatcher,
        Func<JsonObject>? scriptHost = null)
    {
        _stateDir = stateDir;
        _chart = chart;
        _dispatcher = dispatcher;
        _scriptHost = scriptHost;
    }

    internal string Label(AppliedIndicator instance)
    {
        // Script instances are labelled from their source; other types use the schema name plus
        // any period, so a period of 20 gives "<name> 20".
        if (instance.Type == "script" && instance.Params["source"] is JsonValue source &&
            source.TryGetValue<string>(out string? scriptSource)) return ChartScripts.NameFor(scriptSource);
        string name = Catalog.Schema(instance.Type)?.Name ?? instance.Type;
        return instance.Params["period"]?.ToString() is { } period ? $"{name} {period}" : name;
    }

    /// <summary>
    /// A null state directory turns persistence off. Symbols with characters that are invalid in
    /// file names are URI-escaped, so "EUR/USD" becomes chart-indicators-EUR%2FUSD.json.
    /// </summary>
    string? PathFor(string symbol) => _stateDir == null ? null
        : Path.Combine(_stateDir, "chart-indicators-" +
            (symbol.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? symbol : Uri.EscapeDataString(symbol)) + ".json");

    // Shared load for symbol switches and profile switches.
    internal void LoadFor(string symbol)
    {
        if (symbol == _symbol) return;
        // _symbol still holds the old symbol here, so Persist writes the outgoing list under the
        // old symbol's file.
        if (_symbol.Length > 0) Persist();
        ClearInstances();
        _symbol = symbol;
        string? path = PathFor(symbol);
        if (path != null && File.Exists(path))
        {
            // A malformed or unreadable file leaves the new symbol with an empty list instead of
            // failing the switch.
            try { _applied.AddRange(Decode(File.ReadAllText(path))); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or IOException or UnauthorizedAccessException) { }
        }
        ReplayAll();
        Changed?.Invoke();
    }

    internal void ApplyStored(string json)
    {
        // Decoding comes before clearing, so a bad payload throws and leaves the current list and
        // engine untouched.
        var decoded = Decode(json);
        ClearInstances();
        _applied.AddRange(decoded);
        ReplayAll();
        Persist();
        Changed?.Invoke();
    }

    static List<AppliedIndicator> Decode(string json)
    {
        var array = JsonNode.Parse(json) as JsonArray
            ?? throw new System.Text.Json.JsonException("Expected a list of indicators");
        var result = new List<AppliedIndicator>();
        // Entries that are not objects, or whose type is missing or absent from the catalog, are
        // dropped. Missing params fall back to schema defaults, and a missing visible flag becomes
        // true. A type or visible value of the wrong JSON kind makes GetValue throw
        // InvalidOperationException.
        foreach (var item in array.OfType<JsonObject>())
        {
            string? type = item["type"]?.GetValue<string>();
            if (type == null) continue;
            var schema = Catalog.Schema(type);
            if (schema == null) continue;
            result.Add(new AppliedIndicator
            {
                Type = type,
                Params = item["params"] as JsonObject ?? schema.DefaultParams.DeepClone().AsObject(),
                Visible = item["visible"]?.GetValue<bool>() ?? true,
            });
        }
        return result;
    }

    void ClearInstances()
    {
        // Only adopted ids need engine removal. They are copied into an array because the list is
        // cleared before the queued action runs.
        var oldIds = _applied.Select(instance => instance.EngineId).Where(id => id != 0).ToArray();
        if (oldIds.Length > 0) _chart()?.Enqueue(engine =>
        {
            foreach (var id in oldIds) ChartEngineInterop.mfx_engine_remove_indicator(engine, id);
        });
        _applied.Clear();
    }

    void ReplayAll()
    {
        foreach (var instance in _applied) AddToEngine(instance);
    }

    string EngineConfig(AppliedIndicator instance, JsonObject parameters)
    {
        // The clone keeps the injected host object out of the stored Params, so host data goes to
        // the engine but never into the file.
        var engineParams = parameters.DeepClone().AsObject();
        if (instance.Type == "script" && _scriptHost != null) engineParams["host"] = _scriptHost();
        return new JsonObject
        {
            ["type"] = instance.Type,
            ["params"] = engineParams,
            ["visible"] = instance.Visible,
        }.ToJsonString();
    }

    void AddToEngine(AppliedIndicator instance, TaskCompletionSource<bool>? confirmation = null)
    {
        var chart = _chart();
        if (chart == null) { confirmation?.TrySetResult(false); return; }
        // The config is built now on the UI side, so later Params or Visible edits before adoption
        // are not in what the engine receives.
        string config = EngineConfig(instance, instance.Params);
        // Adoption and removal both marshal back to UI.
        chart.Enqueue(engine =>
        {
            ulong id = ChartEngineInterop.mfx_engine_add_indicator(engine, config);
            _dispatcher.TryEnqueue(() =>
            {
                // A zero id means the engine rejected the config, so the instance is dropped from
                // the list.
                if (id == 0)
                {
                    RunLog.Line($"indicator {instance.Type}: engine refused config");
                    _applied.Remove(instance);
                }
                else if (_applied.Contains(instance))
                    instance.EngineId = id;
                else chart.Enqueue(host => ChartEngineInterop.mfx_engine_remove_indicator(host, id));
                Changed?.Invoke();
                confirmation?.TrySetResult(instance.EngineId != 0 && _applied.Contains(instance));
            });
        });
    }

    internal async Task<AppliedIndicator?> AddScriptAsync(string source, JsonObject inputs)
    {
        // The instance joins the list before the engine confirms, so it appears at once. A refusal
        // or a 12-second timeout removes it again, and Remove then persists and raises Changed.
        // Persist runs here only on success.
        if (_chart() == null) return null;
        var instance = new AppliedIndicator { Type = "script", Params = ScriptParameters(source, inputs) };
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _applied.Add(instance);
        AddToEngine(instance, completion);
        try
        {
            if (await completion.Task.WaitAsync(TimeSpan.FromSeconds(12))) { Persist(); return instance; }
        }
        catch (TimeoutException) { }
        Remove(instance.LocalId);
        return null;
    }

    internal async Task<bool> UpdateScriptAsync(AppliedIndicator instance, string source, JsonObject inputs)
    {
        // Params are replaced only after the engine reports success and the instance still holds
        // the same engine id. An instance that was removed or re-added in the meantime is left
        // unchanged.
        if (instance.Type != "script" || !_applied.Contains(instance) || instance.EngineId == 0 || _chart() is not { } chart)
            return false;
        var parameters = ScriptParameters(source, inputs);
        string config = EngineConfig(instance, parameters);
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ulong id = instance.EngineId;
        chart.Enqueue(engine => completion.TrySetResult(ChartEngineInterop.mfx_engine_update_indicator(engine, id, config)));
        try
        {
            if (!await completion.Task.WaitAsync(TimeSpan.FromSeconds(20)) || !_applied.Contains(instance) || instance.EngineId != id) return false;
        }
        catch (TimeoutException)
        {
            return false;
        }
        instance.Params = parameters;
        Persist();
        Changed?.Invoke();
        return true;
    }

    // Terminal state may change without a script edit (e.g. timezone): re-quote engine copies.
    internal void RefreshScriptHosts()
    {
        // Params are resent unchanged with a fresh host object, and the engine's result is
        // ignored.
        foreach (var instance in _applied.Where(indicator => indicator.Type == "script" && indicator.EngineId != 0))
        {
            string config = EngineConfig(instance, instance.Params);
            ulong id = instance.EngineId;
            _chart()?.Enqueue(engine => ChartEngineInterop.mfx_engine_update_indicator(engine, id, config));
        }
    }

    static JsonObject ScriptParameters(string source, JsonObject inputs) => new()
    {
        ["source"] = source,
        ["params"] = inputs.DeepClone(),
    };

    internal void Add(string type)
    {
        var schema = Catalog.Schema(type);
        if (schema == null) return;
        // The list is saved immediately, even though engine adoption happens later on the
        // dispatcher.
        var instance = new AppliedIndicator { Type = type, Params = schema.DefaultParams.DeepClone().AsObject() };
        _applied.Add(instance);
        AddToEngine(instance);
        Persist();
        Changed?.Invoke();
    }

    internal void Remove(Guid localId)
    {
        var instance = _applied.FirstOrDefault(i => i.LocalId == localId);
        if (instance == null) return;
        _applied.Remove(instance);
        ulong engineId = instance.EngineId;
        // An instance not adopted yet has no engine id to remove here; AddToEngine's callback sees
        // it missing and removes the engine copy then.
        if (engineId != 0)
            _chart()?.Enqueue(engine => ChartEngineInterop.mfx_engine_remove_indicator(engine, engineId));
        Persist();
        Changed?.Invoke();
    }

    // Menu adds always create a new instance, so type targeting only matters for removal.
    internal void RemoveAllOfType(string type)
    {
        // ToList takes a snapshot because Remove changes the list. Each removal persists and
        // raises Changed separately.
        foreach (var instance in _applied.Where(i => i.Type == type).ToList()) Remove(instance.LocalId);
    }

    internal void RemoveAll()
    {
        foreach (var instance in _applied.ToList()) Remove(instance.LocalId);
    }

    internal void ToggleVisible(Guid localId)
    {
        var instance = _applied.FirstOrDefault(i => i.LocalId == localId);
        if (instance == null) return;
        instance.Visible = !instance.Visible;
        // The values are captured so that the queued engine action does not read the instance
        // later.
        ulong engineId = instance.EngineId;
        bool visible = instance.Visible;
        if (engineId != 0)
            _chart()?.Enqueue(engine => ChartEngineInterop.mfx_engine_set_indicator_visible(engine, engineId, visible));
        Persist();
        Changed?.Invoke();
    }

    internal bool HasType(string type) => _applied.Any(i => i.Type == type);

    void Persist()
    {
        // Nothing is saved before a symbol is loaded or without a state directory. A write failure
        // is only logged.
        if (_symbol.Length == 0 || PathFor(_symbol) is not { } path) return;
        try
        {
            Directory.CreateDirectory(_stateDir!);
            File.WriteAllText(path, StoredJson());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RunLog.Line("Indicator settings could not be saved");
        }
    }

    internal string StoredJson()
    {
        // This writes the same shape that Decode reads, without engine ids or the script host.
        var array = new JsonArray();
        foreach (var instance in _applied)
        {
            array.Add(new JsonObject
            {
                ["type"] = instance.Type,
                ["params"] = instance.Params.DeepClone(),
                ["visible"] = instance.Visible,
            });
        }
        return array.ToJsonString();
    }
}
