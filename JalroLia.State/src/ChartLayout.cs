namespace JalroLia.State;

/// <summary>How the chart area is divided into panes.</summary>
public enum ChartGridLayout
{
    /// <summary>
    /// Single is the zero value, the layout a default field holds.
    /// </summary>
    Single,
    TwoColumns,
    TwoRows,
    TwoByTwo,
    ThreeByTwo,
}

/// <summary>The axis a drawn line snaps to, if any.</summary>
public enum ChartLineSnap
{
    /// <summary>
    /// None is the zero value, so a default field leaves lines unsnapped.
    /// </summary>
    None,
    Horizontal,
    Vertical,
}
