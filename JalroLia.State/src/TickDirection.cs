namespace JalroLia.State;

/// <summary>
/// The direction of the latest price move a pane shows.
/// </summary>
public enum TickDirection
{
    /// <summary>
    /// Flat is the zero value, so a default TickDirection reads as Flat.
    /// </summary>
    Flat,
    Up,
    Down,
    Dashed,
}
