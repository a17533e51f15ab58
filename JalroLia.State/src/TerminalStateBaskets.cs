/*
 * Keeps the terminal's local copy of server baskets in step with the core, and sends basket save,
 * close and delete requests. The public calls first check the basket against the stored version,
 * then SendBasketMutation records one pending mutation, which ApplyBasketMutation matches to its
 * result. On an unconfirmed result the command is kept for retry and a fresh list is requested.
 * ApplyBasketList and ApplyBasketChange merge list replies and pushed changes, and
 * _basketChangesDuringList stops a list that is loading from overwriting newer pushes. Each state
 * change raises BasketsChanged.
 */
namespace JalroLia.State;

using Sylerex.Desktop.V1;
using V1 = Sylerex.Desktop.V1;

public sealed partial class TerminalState {
    public bool SaveBasket(V1.BasketRule rule, V1.BasketState? previous = null) {
        // A new basket (no previous) is allowed only for a symbol with an open position, and an
        // edit needs the stored copy to still match the snapshot's version and be editable.
        if (!CanChangeBaskets || (previous is null ? !Positions.Any(position => position.Symbol == rule.SymbolId) : !BasketStillEditable(previous))) return false;
        // A validation message becomes the notice, and nothing is sent.
        if (BasketRules.Validate(rule) is { } validationError) {
            BasketNotice = validationError;
            BasketsChanged?.Invoke();
            return false;
        }
        // The request id travels inside the command and is kept with the pending mutation, so
        // ApplyBasketMutation can ignore results that carry a different id.
        var requestId = Guid.NewGuid().ToString("N");
        // A create sends an empty BasketId with ExpectedVersion 0, while an edit sends the
        // snapshot's id and version as the expected state.
        return SendBasketMutation(new CoreCommand {
            UpsertBasket = new UpsertBasket {
                BasketId = previous?.BasketId ?? "", Rule = rule.Clone(), ExpectedVersion = previous?.Version ?? 0,
                RequestId = requestId
            }
        }, requestId);
    }

    public bool DeleteOrCloseBasket(V1.BasketState basket, bool close) {
        if (!CanChangeBaskets || !BasketStillEditable(basket)) return false;
        var requestId = Guid.NewGuid().ToString("N");
        CoreCommand command = close
            ? new CoreCommand {
                CloseBasket = new CloseBasket {
                    BasketId = basket.BasketId, ExpectedVersion = basket.Version, RequestId = requestId
                }
            }
            : new CoreCommand {
                DeleteBasket = new DeleteBasket {
                    BasketId = basket.BasketId, ExpectedVersion = basket.Version, RequestId = requestId
                }
            };
        return SendBasketMutation(command, requestId);
    }

    /// <summary>
    /// Checks the live dictionary entry, not the caller's snapshot, so a basket that was removed or
    /// moved to a newer version since the snapshot counts as not editable.
    /// </summary>
    private bool BasketStillEditable(V1.BasketState snapshot) => _baskets.TryGetValue(snapshot.BasketId, out var current) &&
        current.Version == snapshot.Version && BasketRules.IsEditable(current);

    public void RetryBasketMutation() {
        // The stored command is resent unchanged, with its original request id, but only once the
        // retry has been armed by a list refresh.
        if (!CanRetryBasket || _basketRetry is null) return;
        var request = _basketRetry;
        var requestId = request.UpsertBasket?.RequestId ?? request.DeleteBasket?.RequestId ?? request.CloseBasket!.RequestId;
        // If this send fails too, the retry stays stored and can be tried again.
        if (!SendBasketMutation(request, requestId)) return;
        _basketRetry = null;
        _basketRetryReady = false;
    }

    public void DismissBasketRetry() {
        if (!CanRetryBasket) return;
        _basketRetry = null;
        _basketRetryReady = false;
        BasketNotice = "";
        BasketsChanged?.Invoke();
    }

    private bool SendBasketMutation(CoreCommand command, string requestId) {
        // A command id of 0 counts as a failed submit: the notice says so and no pending mutation
        // is recorded.
        var commandId = _commander.Send(command.Clone());
        BasketNotice = commandId == 0 ? "The basket request could not be submitted." : "Submitting basket request…";
        // Only one mutation is tracked, so a newer send replaces the entry and the older result is
        // then ignored.
        if (commandId != 0) _basketMutation = (commandId, command, requestId);
        BasketsChanged?.Invoke();
        return commandId != 0;
    }

    private void ApplyBasketList(ulong commandId, BasketsLoaded result) {
        // Only the reply to the latest list request is applied, and stale or unrequested replies
        // are dropped.
        if (_basketListRequest == 0 || commandId != _basketListRequest) return;
        _basketListRequest = 0;
        BasketsLoadedOnce = true;
        if (result.ErrorCode.Length == 0) {
            BasketsSupported = true;
            var present = result.Baskets.Select(basket => basket.BasketId).ToHashSet();
            // A basket missing from the list is removed unless a pushed change touched it during
            // the load, so a basket created by a push while the list was in flight survives.
            foreach (var missingId in _baskets.Keys.Where(id => !present.Contains(id) && !_basketChangesDuringList.Contains(id)).ToArray()) {
                _baskets.Remove(missingId);
            }
            // StoreBasket keeps the higher version, so an older list entry cannot replace a newer
            // stored copy.
            foreach (var basket in result.Baskets.Where(basket => !_basketChangesDuringList.Contains(basket.BasketId))) StoreBasket(basket);
            // A pending retry becomes usable only after this refresh, so the user sees the current
            // state before resending.
            _basketRetryReady = _basketRetry is not null;
            if (_basketRetryReady) BasketNotice = "The status is unconfirmed. The basket list is refreshed. Retry sends the same request.";
        } else {
            // Only these two codes mark baskets unsupported; any other error keeps the earlier
            // flag and shows the generic refresh failure.
            if (result.ErrorCode is "UNIMPLEMENTED" or "PERMISSION_DENIED") BasketsSupported = false;
            BasketNotice = BasketsSupported ? "Couldn't refresh baskets. Try again." : "Server baskets are unavailable for this broker or account.";
        }
        _basketChangesDuringList.Clear();
        BasketsChanged?.Invoke();
    }

    private void ApplyBasketChange(BasketStateChanged change) {
        var basket = change.Basket;
        if (basket?.BasketId is not { Length: > 0 }) return;
        // While a list is loading, the id is remembered so the list reply won't override this
        // newer change.
        if (_basketListRequest != 0) _basketChangesDuringList.Add(basket.BasketId);
        if (change.Deleted || basket.Status == "DELETED") _baskets.Remove(basket.BasketId);
        else StoreBasket(basket);
        BasketsChanged?.Invoke();
    }
    private void StoreBasket(V1.BasketState basket) {
        // Equal or higher versions replace the stored copy and lower ones are ignored, so with v5
        // stored an incoming v4 is dropped while v5 or v6 replaces it.
        if (basket.BasketId.Length > 0 && (!_baskets.TryGetValue(basket.BasketId, out var old) || old.Version <= basket.Version)) _baskets[basket.BasketId] = basket;
    }

    private void ApplyBasketMutation(ulong commandId, BasketCommandResult result) {
        // A result must match the pending command id and, when it carries a request id, that id as
        // well; anything else is ignored.
        if (_basketMutation is not var (mutationId, command, requestId) ||
            commandId != mutationId || (result.RequestId.Length > 0 && result.RequestId != requestId)) return;
        _basketMutation = null;
        switch (result.ErrorCode) {
            case "":
                if (result.Kind == "delete") {
                    _baskets.Remove(result.BasketId);
                    // The delete is also recorded during a list load, so the list can't bring the
                    // basket back.
                    if (_basketListRequest != 0) _basketChangesDuringList.Add(result.BasketId);
                } else if (result.Basket is { } saved) ApplyBasketChange(new BasketStateChanged { Basket = saved });
                BasketNotice = result.Kind == "close" ? "The broker accepted the close request. Basket status tracks the legs." : result.Kind == "delete" ? "Basket deleted." : "Basket saved.";
                break;
            case "FAILED_PRECONDITION":
                BasketNotice = "The basket changed. Refresh its version before editing again.";
                RequestBaskets();
                break;
            // These outcomes leave it unknown whether the request was applied, so the command is
            // kept but retry stays off until the refreshed list arrives.
            case "UNAVAILABLE" or "DEADLINE_EXCEEDED" or "CANCELLED":
                _basketRetry = command;
                _basketRetryReady = false;
                BasketNotice = "The result could not be confirmed. Refreshing baskets before retry.";
                RequestBaskets();
                break;
            default:
                BasketNotice = "The broker could not apply the basket request.";
                break;
        }
        BasketsChanged?.Invoke();
    }

    private void ApplySymbolExposure(IEnumerable<SymbolExposure> incoming) {
        var exposures = incoming.ToArray();
        // No event is raised when the exposures are unchanged.
        if (SymbolExposures.SequenceEqual(exposures)) return;
        SymbolExposures = exposures;
        BasketsChanged?.Invoke();
    }
    private void ResetBaskets() {
        _baskets.Clear(); _basketChangesDuringList.Clear(); _basketListRequest = 0; _basketMutation = null;
        _basketRetry = null; _basketRetryReady = false; BasketsLoadedOnce = BasketsSupported = false;
        BasketNotice = ""; SymbolExposures = []; BasketsChanged?.Invoke();
    }
}
