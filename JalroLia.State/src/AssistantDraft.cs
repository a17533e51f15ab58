using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>One assistant order draft shown as a review card in the chat. <c>PlacementTicket</c>/<c>Placement</c> track whether the card has already been placed.</summary>
public sealed class AssistantOrderCard : INotifyPropertyChanged
{
    public const string KindOrder = "order_draft";
    public const string KindClose = "close_draft";
    public const string KindModify = "modify_draft";
    public const string KindCancel = "cancel_draft";
    /// <summary>The informational report kind.</summary>
    public const string KindReport = "report";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Kind { get; set; } = "";

    public string Symbol { get; set; } = "";
    public string Side { get; set; } = "";
    public string OrderType { get; set; } = "";
    public string Volume { get; set; } = "";
    public string Price { get; set; } = "";
    public string StopLoss { get; set; } = "";
    public string TakeProfit { get; set; } = "";
    public string EstimatedMargin { get; set; } = "";
    /// <summary>Server-rendered headroom warning; empty when the trade fits the free margin.</summary>
    public string Note { get; set; } = "";
    /// <summary>The held position (or pending order) a close/modify/cancel targets; absent on placement drafts.</summary>
    public string TargetId { get; set; } = "";
    /// <summary>Live quote for the card's symbol at draft time.</summary>
    public string CurrentPrice { get; set; } = "";
    /// <summary>Line P&amp;L at draft time for a close; empty when unknown.</summary>
    public string UnrealizedPnl { get; set; } = "";

    /// <summary>For a <see cref="KindReport"/>: the asset being reported on.</summary>
    public string ReportType { get; set; } = "";
    /// <summary>For a <see cref="KindReport"/>: the asset's own period; empty for a freeform report.</summary>
    public string Period { get; set; } = "";
    /// <summary>For a <see cref="KindReport"/>: the server asset URL.</summary>
    public string ReportUrl { get; set; } = "";
    /// <summary>For a <see cref="KindReport"/>: the asset's public status.</summary>
    public string Status { get; set; } = "";
    /// <summary>For a <see cref="KindReport"/>: the asset's id.</summary>
    public string ReportId { get; set; } = "";
    /// <summary>For a <see cref="KindReport"/>: the unlock code's server deadline.</summary>
    public string ExpiresAt { get; set; } = "";

    /// <summary>A live draft is shown as a review card in the transcript, while a placed one is only acknowledged.</summary>
    public bool Placeable { get; set; }

    private string _placementReason = "";

    /// <summary>Why <see cref="Placeable"/> is false.</summary>
    public string PlacementReason
    {
        get => _placementReason;
        set { _placementReason = value; Raise(nameof(PlacementReason)); }
    }

    private CardPlacement _placement;

    /// <summary>
    /// Stored as the enum name rather than its number, so a saved transcript holds text such as
    /// "Placed" instead of an integer.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CardPlacement Placement
    {
        get => _placement;
        // PlacementLabel is derived from Placement, so both notifications are raised. Every set
        // raises them, even when the value is unchanged.
        set { _placement = value; Raise(nameof(Placement)); Raise(nameof(PlacementLabel)); }
    }

    private string _placementTicket = "";

    public string PlacementTicket
    {
        get => _placementTicket;
        // The label embeds the ticket once placed, so a ticket that arrives after the Placed state
        // still refreshes it.
        set { _placementTicket = value; Raise(nameof(PlacementTicket)); Raise(nameof(PlacementLabel)); }
    }

    [JsonIgnore]
    public bool IsOrderDraft => Kind is KindOrder or "" || Kind is not (KindClose or KindModify or KindCancel or KindReport);

    [JsonIgnore]
    public bool IsReport => Kind == KindReport;

    [JsonIgnore]
    public bool IsBuy => Side.Equals("buy", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsMarket => OrderType.Length == 0 || OrderType.Equals("market", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsFullClose => Volume.Trim().Length == 0; // empty volume = close the whole position

    [JsonIgnore]
    public string PlacementLabel => Placement switch
    {
        CardPlacement.Placing => "Placing…",
        CardPlacement.Placed => PlacementTicket.Length > 0 ? $"Placed {PlacementTicket}" : "Placed",
        _ => Kind switch
        {
            KindClose => "Close Position",
            KindModify => "Apply SL/TP",
            KindCancel => "Cancel Order",
            KindReport => "Open Report",
            _ => "Place Order",
        },
    };

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Placement, PlacementTicket and PlacementReason are not taken from the proto, so a card built
    /// here starts at their defaults.
    /// </summary>
    public static AssistantOrderCard From(AssistantCard proto) => new()
    {
        Kind = proto.Kind,
        Symbol = proto.Symbol,
        Side = proto.Side,
        OrderType = proto.OrderType,
        Volume = proto.Volume,
        Price = proto.Price,
        StopLoss = proto.StopLoss,
        TakeProfit = proto.TakeProfit,
        EstimatedMargin = proto.EstimatedMargin,
        Placeable = proto.Placeable,
        Note = proto.Note,
        TargetId = proto.TargetId,
        CurrentPrice = proto.CurrentPrice,
        UnrealizedPnl = proto.UnrealizedPnl,
        ReportType = proto.ReportType,
        Period = proto.Period,
        ReportUrl = proto.ReportUrl,
        Status = proto.Status,
        ReportId = proto.ReportId,
        ExpiresAt = proto.ExpiresAt,
    };
}

/// <summary>One chat turn — a user line, or an assistant reply with its order draft (if any).</summary>
public sealed class AssistantChatMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Saved by name, like Placement.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AssistantRole Role { get; set; }
    public string Text { get; set; } = "";
    public DateTimeOffset Date { get; set; } = DateTimeOffset.Now;
    public AssistantOrderCard? Card { get; set; }

    /// <summary>Tool activity behind this reply, e.g. "Checked EURUSD" or "Opened the chart".</summary>
    public List<string> ToolCaptions { get; set; } = [];

    [JsonIgnore]
    public bool IsUser => Role == AssistantRole.User;
}

/// <summary>Plain-JSON persistence for the assistant chat transcript, one file per data directory.</summary>
public static class AssistantTranscriptStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    public const int MaximumStored = 120;

    public static string PathIn(string dir) => Path.Combine(dir, "assistant-transcript.json");

    public static List<AssistantChatMessage> Load(string? dir)
    {
        // No data directory or no saved file means an empty history.
        if (dir == null || !File.Exists(PathIn(dir))) return [];
        try
        {
            // A JSON null document deserializes to null and also yields an empty list.
            return JsonSerializer.Deserialize<List<AssistantChatMessage>>(File.ReadAllText(PathIn(dir)), Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static void Save(string? dir, IReadOnlyList<AssistantChatMessage> messages)
    {
        if (dir == null) return;
        // An empty transcript deletes the file instead of writing an empty array. Load then
        // returns empty through the missing-file check.
        if (messages.Count == 0)
        {
            if (File.Exists(PathIn(dir))) File.Delete(PathIn(dir));
            return;
        }

        // WriteAllText does not create missing folders, so the directory must exist first.
        Directory.CreateDirectory(dir);
        // Keeps only the newest MaximumStored messages. With 150 messages it skips 30 and keeps
        // the last 120; with 80 it skips none.
        var trimmed = messages.Skip(Math.Max(0, messages.Count - MaximumStored)).ToList();
        File.WriteAllText(PathIn(dir), JsonSerializer.Serialize(trimmed, Options));
    }
}
