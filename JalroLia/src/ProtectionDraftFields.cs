using System;
using Microsoft.UI.Xaml.Controls;

namespace JalroLia;

/// <summary>
/// Keeps a stop-loss and a take-profit box in step with the state's suggested protection. A box
/// takes a draft only when asked (<see cref="Request"/>) and while it is empty; from then on it
/// follows the suggestion on every <see cref="Refresh"/> until the user types in it or clears it.
/// A hand-typed or cleared level is never overwritten. The suggestion is read anew each time,
/// so the callback sees the current symbol, trigger and side.
/// </summary>
internal sealed class ProtectionDraftFields
{
    private readonly TextBox _stop;
    private readonly TextBox _take;
    private readonly Func<(string StopLoss, string TakeProfit)?> _suggestion;
    // The text each box was last given as a draft; null while the box is not drafted. A box whose
    // text no longer equals its draft has been edited by the user.
    private string? _stopDraft;
    private string? _takeDraft;

    internal ProtectionDraftFields(TextBox stop, TextBox take, Func<(string StopLoss, string TakeProfit)?> suggestion)
    {
        _stop = stop;
        _take = take;
        _suggestion = suggestion;
    }

    /// <summary>
    /// Drafts the boxes the action names (Modify both, StopLoss or TakeProfit one; other actions
    /// none) where they are empty or still drafted. Without a suggestion the box stays empty but
    /// drafted, so a later Refresh fills it.
    /// </summary>
    internal void Request(TradeDialAction action)
    {
        var suggestion = _suggestion();
        if (action is TradeDialAction.Modify or TradeDialAction.StopLoss)
            _stopDraft = Draft(_stop, _stopDraft, suggestion?.StopLoss, claim: true);
        if (action is TradeDialAction.Modify or TradeDialAction.TakeProfit)
            _takeDraft = Draft(_take, _takeDraft, suggestion?.TakeProfit, claim: true);
    }

    /// <summary>
    /// Moves the drafted boxes to the current suggestion. With no suggestion, <paramref name="reset"/>
    /// empties them (the reference they came from is gone: a new trigger, type or mode); without
    /// it they keep their last draft (a quote that is briefly unavailable).
    /// </summary>
    internal void Refresh(bool reset)
    {
        var suggestion = _suggestion();
        if (suggestion is null && !reset) return;
        _stopDraft = Draft(_stop, _stopDraft, suggestion?.StopLoss ?? "", claim: false);
        _takeDraft = Draft(_take, _takeDraft, suggestion?.TakeProfit ?? "", claim: false);
    }

    /// <summary>Forgets the drafts: whatever the boxes hold counts as the user's own.</summary>
    internal void Reset() => _stopDraft = _takeDraft = null;

    private static string? Draft(TextBox box, string? draft, string? level, bool claim)
    {
        var drafted = draft is not null && box.Text == draft;
        // A box the user has edited leaves the drafts for good; an empty box is claimed on request.
        if (!drafted && !(claim && box.Text.Trim().Length == 0)) return null;
        if (level is not null) box.Text = level;
        return box.Text;
    }
}
