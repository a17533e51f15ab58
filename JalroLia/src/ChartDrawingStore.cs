using System.Text.Json;
using JalroLia.State;

namespace JalroLia;

/// <summary>Drawings per symbol, as one JSON file beside the WAL. Unlike alerts they
/// are not client state — a chart object belongs to the symbol across machines — but
/// keeping them local is still right: worker geometry would have to be versioned
/// and conflict-resolved for no gain while there is one terminal.</summary>
internal sealed class ChartDrawingStore
{
    private readonly string? _path;
    // Set when the file exists but can't be read; Save then leaves it as it is.
    private bool _unreadable;

    internal Dictionary<string, List<ChartDrawing>> BySymbol { get; }

    internal ChartDrawingStore(string? directory)
    {
        // A null directory keeps the store in memory only: Load finds no file, and Save returns
        // without writing.
        _path = directory is null ? null : Path.Combine(directory, "chart-drawings.json");
        BySymbol = Load();
    }

    private Dictionary<string, List<ChartDrawing>> Load()
    {
        try
        {
            if (File.Exists(_path) &&
                    JsonSerializer.Deserialize<Dictionary<string, List<ChartDrawing>>>(
                        File.ReadAllText(_path)) is { } saved)
            {
                foreach (var drawings in saved.Values)
                    // A partially missing anchor never enters the interaction path.
                    drawings.RemoveAll(drawing =>
                        drawing?.Anchors is not { Length: > 0 } anchors
                        || !ChartDrawingCatalog.Accepts(drawing.Tool, anchors.Length)
                        || anchors.Any(a => !double.IsFinite(a.Price) || !double.IsFinite(a.Time)));
                return saved;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            RunLog.Line("chart drawings could not be read");
            _unreadable = true;
        }

        // A missing, unreadable or malformed file starts from an empty map instead of failing
        // construction.
        return [];
    }

    internal void Save()
    {
        if (_path is null || _unreadable)
            return;
        try
        {
            // Writing to a side file first means a failed write leaves the previous file intact.
            // The move then replaces it in one step.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(BySymbol));
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RunLog.Line("chart drawings could not be saved");
        }
    }
}
