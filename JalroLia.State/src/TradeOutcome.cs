/*
 * Turns a trade action and its broker response into UI text. TradeAction tags each kind with the
 * book that confirms it. TradeFailureDisplay classifies a rejection's code, reason and message
 * into display copy, and TradeOutcomeDisplay builds the accepted or rejected text.
 * TradeAnnouncement.For then combines the noun, subject and outcome into a title and body. A
 * missing outcome becomes an ambiguous announcement whose body is ReconcilingHold.Copy, telling
 * the user not to resubmit.
 */
using System;
using System.Collections.Generic;
using Sylerex.Core.Bindings;

namespace JalroLia.State;

/// The single representation of one trade action at accept time.
public sealed record TradeAction(
    TradeKind Kind,
    string RowId = "",
    string OtherRowId = "")
{
    /// Market and pending placements.
    public bool IsTicketSubmission =>
        Kind is TradeKind.PlaceMarket or TradeKind.PlacePending;

    /// <summary>
    /// Market placements, closes and protection changes are confirmed against the position book,
    /// and pending placements and cancels against the pending book; any other kind has no book to
    /// reconcile.
    /// </summary>
    public ReconciliationAuthority Authority => Kind switch
    {
        TradeKind.PlaceMarket or TradeKind.ClosePosition or TradeKind.CloseBy or TradeKind.ModifyProtection
            => ReconciliationAuthority.PositionBook,
        TradeKind.PlacePending or TradeKind.CancelPending
            => ReconciliationAuthority.PendingBook,
        _ => ReconciliationAuthority.None,
    };
}

/// Display classification of a broker rejection: code and copy for the UI.
public sealed record TradeFailureDisplay(string Code, string Copy)
{
    /// <summary>
    /// Size refusals are checked first because they may appear in the reason or message text rather
    /// than the code; only when neither matches does the code alone pick the copy.
    /// </summary>
    public static TradeFailureDisplay From(string code, string reason = "", string message = "")
    {
        // Matches the exact code, or the phrase as the code or inside the reason or message in any
        // case, e.g. a reason of "Trade size exceeds the maximum"; a nonblank broker message is
        // shown as is, otherwise the phrase.
        if (code == "TRADE_SIZE_EXCEEDS_THE_MAXIMUM"
            || IsSizeRefusal("TRADE SIZE EXCEEDS THE MAXIMUM", code, reason, message))
        {
            return new(code, string.IsNullOrWhiteSpace(message)
                ? "TRADE SIZE EXCEEDS THE MAXIMUM"
                : message);
        }

        if (code == "TRADE_VOLUME_TOO_SMALL"
            || IsSizeRefusal("TRADE VOLUME TOO SMALL", code, reason, message))
        {
            return new(code, string.IsNullOrWhiteSpace(message)
                ? "TRADE VOLUME TOO SMALL"
                : message);
        }

        // Unlisted codes fall through to a generic line: "XYZ" gives "Order failed (XYZ)." and an
        // empty code gives "Order failed (UNKNOWN)."; reason and message are not used here.
        return new(
            code,
            code switch
            {
                "INVALID_ARGUMENT" => "The order values were not accepted. Check volume and prices.",
                "NO_SESSION" => "Sign in to a broker before trading.",
                "UNAUTHENTICATED" => "The session is no longer valid. Sign in again.",
                "FAILED_PRECONDITION" => "The broker refused this order in the current market state.",
                "PERMISSION_DENIED" => "This account is not allowed to place that order.",
                "NOT_FOUND" => "That order no longer exists on the broker.",
                "RESOURCE_EXHAUSTED" => "Too many requests. Wait a moment and try again.",
                "UNAVAILABLE" => "The broker can't be reached right now. Try again.",
                "DEADLINE_EXCEEDED" => "The broker took too long to respond.",
                "MARKET_CLOSED" => "Market closed — this instrument can't be traded right now.",
                "INSUFFICIENT_MARGIN" => "Not enough free margin for this order.",
                "BROKER_REJECTED" => "The broker rejected this order.",
                _ => $"Order failed ({(code.Length == 0 ? "UNKNOWN" : code)}).",
            });
    }

    /// <summary>
    /// The code must equal the phrase, while the reason and message need only contain it.
    /// </summary>
    private static bool IsSizeRefusal(string text, string code, string reason, string message) =>
        code.Equals(text, StringComparison.OrdinalIgnoreCase)
        || reason.Contains(text, StringComparison.OrdinalIgnoreCase)
        || message.Contains(text, StringComparison.OrdinalIgnoreCase);
}

/// Classification of one request command resolution, as the transport result reports it.
public sealed record TradeOutcomeDisplay(
    bool Accepted,
    long TicketNumber = 0,
    string OrderId = "",
    string PendingOrderId = "",
    string AckState = "",
    TradeFailureDisplay Failure = null)
{
    public static TradeOutcomeDisplay ForAccepted(
        long ticket,
        string orderId = "",
        string pendingOrderId = "",
        string ackState = "") =>
        new(true, ticket, orderId, pendingOrderId, ackState, null);

    /// <summary>
    /// Rejections carry no ticket or order ids; all display text comes from the classified failure.
    /// </summary>
    public static TradeOutcomeDisplay ForRejected(
        string errorCode,
        string reason = "",
        string message = "") =>
        new(false, 0, "", "", "", TradeFailureDisplay.From(errorCode, reason, message));

    /// Only acknowledgement-state detail the broker itself reported.
    public string Copy
    {
        get
        {
            if (!Accepted)
                return Failure?.Copy ?? "";

            var parts = new List<string>();

            // Each reference is included only when set, so a ticket of zero or less and empty ids
            // are left out.
            if (TicketNumber > 0) parts.Add($"ticket #{TicketNumber}");
            if (OrderId.Length > 0) parts.Add($"order {OrderId}");
            if (PendingOrderId.Length > 0) parts.Add($"pending {PendingOrderId}");

            // With ticket 42, order A1 and state ORDER_STATE_PENDING, the result is "Accepted
            // (ticket #42 · order A1) · Pending — waiting for the account update."
            var reference = parts.Count == 0 ? "" : $" ({string.Join(" · ", parts)})";
            var state = SafeStateCopy(AckState);
            var stateCopy = state is null ? "" : $" · {state}";

            return $"Accepted{reference}{stateCopy} — waiting for the account update.";
        }
    }

    /// <summary>
    /// Only these four states get copy; any other value, including empty, returns null, so no state
    /// segment is shown.
    /// </summary>
    private static string SafeStateCopy(string state) => state switch
    {
        "ORDER_STATE_ACKNOWLEDGED" => "Acknowledged",
        "ORDER_STATE_FILLED" => "Filled by broker; awaiting book",
        "ORDER_STATE_PENDING" => "Pending",
        "ORDER_STATE_PARTIALLY_FILLED" => "Partially filled; awaiting book",
        _ => null,
    };
}

/// One rendered alert for a trade action.
public sealed record TradeAnnouncement(
    TradeKind Kind,
    string Title,
    string Body,
    bool Accepted,
    bool Ambiguous)
{
    public static string Noun(TradeKind kind) => kind switch
    {
        TradeKind.PlaceMarket => "Market order",
        TradeKind.PlacePending => "Pending order",
        TradeKind.ClosePosition => "Close",
        TradeKind.CloseBy => "Close by",
        TradeKind.ModifyProtection => "Stop loss / take profit change",
        TradeKind.CancelPending => "Cancel order",
        _ => "Request",
    };

    public static TradeAnnouncement For(
        TradeAction action,
        TradeOutcomeDisplay outcome,
        string subject = "")
    {
        var noun = Noun(action.Kind);
        var subjectSuffix = subject.Length > 0 ? $" · {subject}" : "";

        // No outcome means the response never arrived, so the alert is marked ambiguous rather
        // than rejected and tells the user to wait instead of resubmitting.
        if (outcome is null)
        {
            return new(
                action.Kind,
                $"{noun}{subjectSuffix} — status being checked",
                ReconcilingHold.Copy,
                Accepted: false,
                Ambiguous: true);
        }

        if (!outcome.Accepted)
        {
            // Here the subject follows "rejected", so the noun Close and subject S give "Close
            // rejected · S".
            return new(
                action.Kind,
                $"{noun} rejected{subjectSuffix}",
                outcome.Copy,
                Accepted: false,
                Ambiguous: false);
        }

        return new(
            action.Kind,
            $"{noun} accepted{subjectSuffix}",
            outcome.Copy,
            Accepted: true,
            Ambiguous: false);
    }
}

/// A trade action whose response never arrived; its status is checked against the broker.
public sealed record ReconcilingHold(TradeAction Action)
{
    public const string Copy =
        "Order status is being checked against the broker — do not resubmit. The " +
        "positions and pending lists will update when reconciliation completes.";
}
