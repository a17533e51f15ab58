using System.IO;
using System.Text.Json;
using JalroLia.State;

namespace JalroLia;

/// <summary>The chart canvas colours, one ARGB value per key for the dark and the light theme, together with the
/// grid style and the price-line mode. Overrides are kept in <c>chart-colors.json</c>; a key without an override
/// falls back to the default listed in <see cref="Fields"/>.</summary>
internal sealed class ChartColors
{
    private readonly string _path;
    private readonly Dictionary<string, uint> _dark = new();
    private readonly Dictionary<string, uint> _light = new();

    /// <summary>
    /// A missing file or a null result keeps the defaults. Only JSON, IO and access errors are
    /// swallowed; any other exception propagates.
    /// </summary>
    internal ChartColors(string directory)
    {
        _path = Path.Combine(directory, "chart-colors.json");
        try
        {
            if (File.Exists(_path))
            {
                var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(_path));
                if (store is not null)
                {
                    // A missing or null theme map becomes empty, so every key falls back to its
                    // default.
                    _dark = store.Dark ?? new Dictionary<string, uint>();
                    _light = store.Light ?? new Dictionary<string, uint>();
                    // Stored values outside range are clamped, so a grid style of 5 loads as 2 and
                    // a price-line mode of -1 loads as 0.
                    GridStyle = Math.Clamp(store.GridStyle, 0, 2);
                    PriceLineMode = Math.Clamp(store.PriceLineMode, 0, 1);
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable file leaves the defaults in place.
        }
    }

    /// <summary>
    /// The setter does not clamp; only loading and templates keep this within 0 to 2.
    /// </summary>
    internal int GridStyle { get; set; }

    internal int PriceLineMode { get; set; } = 1;

    /// <summary>Every colour key the engine takes, with its dark and light default and the native setter.</summary>
    internal static IReadOnlyList<Field> Fields { get; } =
    [
        new Field("Background", ThemeManager.EngineBackground(true), ThemeManager.EngineBackground(false), ChartEngineInterop.mfx_engine_set_bg_color),
        new Field("Grid", 0x0DFFFFFF, 0x10000000, ChartEngineInterop.mfx_engine_set_grid_color),
        new Field("Axis text", 0xFF82868F, 0xFF636978, ChartEngineInterop.mfx_engine_set_axis_text_color),
        new Field("Bull border", 0xFF3B8BF7, 0xFF0F70EE, ChartEngineInterop.mfx_engine_set_bull_border),
        new Field("Bull fill", 0xFF3B8BF7, 0xFF0F70EE, ChartEngineInterop.mfx_engine_set_bull_fill),
        new Field("Bear border", 0xFFE8604A, 0xFFE05442, ChartEngineInterop.mfx_engine_set_bear_border),
        new Field("Bear fill", 0xFFE8604A, 0xFFE05442, ChartEngineInterop.mfx_engine_set_bear_fill),
        new Field("Bid line", 0xFF3B8BF7, 0xFF0F70EE, ChartEngineInterop.mfx_engine_set_bid_color),
        new Field("Ask line", 0xFFE8604A, 0xFFE05442, ChartEngineInterop.mfx_engine_set_ask_color),
        new Field("Volume up", 0x553B8BF7, 0x550F70EE, ChartEngineInterop.mfx_engine_set_vol_up_color),
        new Field("Volume down", 0x55E8604A, 0x55E05442, ChartEngineInterop.mfx_engine_set_vol_down_color),
    ];

    /// <summary>The classic green-and-red look, as (dark, light) per key. Keyed by label, so a key missing here
    /// keeps its current colour.</summary>
    internal static IReadOnlyDictionary<string, (uint Dark, uint Light)> ClassicGreenRed { get; } = new Dictionary<string, (uint, uint)>
    {
        // Background and Grid are absent, so applying this look leaves them as they are.
        ["Axis text"] = (0xA1FFFFFF, 0xA1000000),
        ["Bull border"] = (0xF700D78B, 0xFF009786),
        ["Bull fill"] = (0xFF00580D, 0xFF00A18E),
        ["Bear border"] = (0xFFFE0023, 0xFFFF6070),
        ["Bear fill"] = (0xFF8E0027, 0xFFFF4F57),
        ["Bid line"] = (0xFF00934D, 0xFF26A69A),
        ["Ask line"] = (0xFFDC1D00, 0xFFEF5350),
        ["Volume up"] = (0x8600905A, 0xFF26A69A),
        ["Volume down"] = (0xFFEF5350, 0xFFEF5350),
    };

    /// <summary>Sets the classic green-and-red colours for both themes.</summary>
    internal void ApplyClassicGreenRed()
    {
        // The loop runs over Fields, so a label that exists only in the classic table is never
        // set.
        foreach (var field in Fields)
        {
            if (ClassicGreenRed.TryGetValue(field.Label, out var colors))
            {
                SetColor(field, true, colors.Dark);
                SetColor(field, false, colors.Light);
            }
        }
    }

    /// <summary>The colour in effect for <paramref name="field"/>: the stored override, else the default.</summary>
    internal uint Value(Field field, bool dark) =>
        (dark ? _dark : _light).GetValueOrDefault(field.Label, dark ? field.Dark : field.Light);

    /// <summary>
    /// The value is stored as an override even when it equals the default, and Save persists it.
    /// </summary>
    internal void SetColor(Field field, bool dark, uint value) => (dark ? _dark : _light)[field.Label] = value;

    /// <summary>
    /// GridStyle returns to 0, but PriceLineMode is left unchanged.
    /// </summary>
    internal void Reset()
    {
        _dark.Clear();
        _light.Clear();
        GridStyle = 0;
    }

    /// <summary>Takes a snapshot of the current settings and returns the action that applies it to an engine: the
    /// theme, grid style and price-line mode, then every colour key through its native setter. A hidden grid is
    /// sent as fully transparent.</summary>
    internal Action<nint> RenderSettings(bool dark, bool showGrid)
    {
        // Values are copied now, so later edits do not alter the returned action.
        var gridStyle = GridStyle;
        var priceLine = PriceLineMode;
        var colors = Fields
            .Select(field => (field.Apply, !showGrid && field.Label == "Grid" ? 0u : Value(field, dark)))
            .ToArray();
        return engine =>
        {
            // The colour setters run after the theme, grid and price-line calls, so they are the
            // last values the engine receives.
            ChartEngineInterop.mfx_engine_set_theme_dark(engine, dark);
            ChartEngineInterop.mfx_engine_set_grid_style(engine, gridStyle);
            ChartEngineInterop.mfx_engine_set_price_line_mode(engine, priceLine);
            foreach (var (apply, value) in colors)
            {
                apply(engine, value);
            }
        };
    }

    /// <summary>The colour currently in effect for every key in the given theme.</summary>
    internal Dictionary<string, uint> Capture(bool dark) => Fields.ToDictionary(field => field.Label, field => Value(field, dark));

    /// <summary>Replaces the colours and grid settings with those of a saved template; keys the template lacks
    /// fall back to their defaults.</summary>
    internal void ApplyTemplate(ChartTemplate template)
    {
        // Clearing first makes keys the template lacks drop back to their defaults instead of
        // keeping earlier overrides.
        Reset();
        foreach (var field in Fields)
        {
            if (template.DarkColors.TryGetValue(field.Label, out var dark))
            {
                SetColor(field, true, dark);
            }
            if (template.LightColors.TryGetValue(field.Label, out var light))
            {
                SetColor(field, false, light);
            }
        }
        GridStyle = Math.Clamp(template.GridStyle, 0, 2);
        PriceLineMode = Math.Clamp(template.PriceLineMode, 0, 1);
    }

    /// <summary>
    /// Only overrides are written, not defaults. IO and access errors are not caught here.
    /// </summary>
    internal void Save() =>
        File.WriteAllText(_path, JsonSerializer.Serialize(new Store(_dark, _light, GridStyle, PriceLineMode)));

    internal sealed record Field(string Label, uint Dark, uint Light, Action<nint, uint> Apply);

    /// <summary>
    /// A file without PriceLineMode loads it as 1; one without GridStyle loads it as 0.
    /// </summary>
    private sealed record Store(Dictionary<string, uint> Dark, Dictionary<string, uint> Light, int GridStyle, int PriceLineMode = 1);
}
