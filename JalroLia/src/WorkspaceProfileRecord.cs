/*
 * Immutable records hold a saved workspace: which panels show, the bottom tab, symbol, timeframe,
 * ticket mode and an optional chart grid snapshot.
 */
using System;
using JalroLia.State;

namespace JalroLia;

/// <summary>
/// ChartGrid defaults to null, so a profile can be built without any grid state.
/// </summary>
internal sealed record WorkspaceProfile(
    string Name,
    bool Watchlist,
    bool Toolbox,
    bool Toolbar,
    bool Assistant,
    bool Trade,
    bool QuickTrade,
    string BottomTab,
    string Symbol,
    string Timeframe,
    int TicketMode,
    ChartGridSnapshot? ChartGrid = null);

/// <summary>
/// Record equality compares Cells by array reference, so two snapshots with equal cell contents but
/// separate arrays are not equal.
/// </summary>
internal sealed record ChartGridSnapshot(
    ChartGridLayout Layout,
    ChartGridCell[] Cells,
    Guid ActiveCell,
    bool LinkedCrosshairs);
