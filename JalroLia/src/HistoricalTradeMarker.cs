/*
 * Immutable trade marker holding bar, price, buy flag and label.
 */
namespace JalroLia;

internal sealed record HistoricalTradeMarker(uint Bar, double Price, bool IsBuy, string Label);
