/*
 * Maps chart grid layouts to the number of cells they hold and the number of columns they use, and
 * picks the smallest layout that fits a given cell count.
 */
namespace JalroLia.State;

public sealed record ChartGridCell(Guid Id, string Symbol, string Timeframe)
{
    public ChartGridCell WithScope(string symbol, string timeframe) => this with { Symbol = symbol, Timeframe = timeframe };
}

public static class ChartGridLayouts
{
    public static int Capacity(ChartGridLayout layout) => layout switch
    {
        ChartGridLayout.TwoColumns or ChartGridLayout.TwoRows => 2,
        ChartGridLayout.TwoByTwo => 4,
        ChartGridLayout.ThreeByTwo => 6,
        _ => 1
    };

    /// <summary>
    /// TwoRows puts its two cells in a single column.
    /// </summary>
    public static int Columns(ChartGridLayout layout) => layout switch
    {
        ChartGridLayout.TwoColumns or ChartGridLayout.TwoByTwo => 2,
        ChartGridLayout.ThreeByTwo => 3,
        _ => 1
    };

    /// <summary>
    /// Three cells get TwoByTwo, which leaves one slot free. Any count above six still gets
    /// ThreeByTwo, which holds six.
    /// </summary>
    public static ChartGridLayout Fitting(int cells) => cells switch
    {
        <= 1 => ChartGridLayout.Single,
        2 => ChartGridLayout.TwoColumns,
        <= 4 => ChartGridLayout.TwoByTwo,
        _ => ChartGridLayout.ThreeByTwo
    };

}
