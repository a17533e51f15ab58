using System.Reflection;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;

namespace JalroLia;

/// <summary>
/// Owns the price-axis cursor affordance: the arrow everywhere, the
/// double-arrow only while the pointer is over the axis lane — vertical resize is the
/// one direction this application actually honours.
/// </summary>
internal static class ChartCursor
{
    internal static InputCursor Arrow => _arrow ??= InputSystemCursor.Create(InputSystemCursorShape.Arrow);

    // Cached like Arrow: only two cursors are ever in use, and a per-move allocation
    // here would be measurable with the pointer driving the axis at full rate.
    internal static InputCursor UpDown => _upDown ??= InputSystemCursor.Create(InputSystemCursorShape.SizeNorthSouth);

    /// <summary>
    /// Created on first read and then reused, so Track and ShowsUpDownForTests can compare cursors
    /// by reference.
    /// </summary>
    private static InputCursor? _arrow, _upDown;

    internal static void Track(UIElement surface, double surfaceWidth, double x)
    {
        var cursor = ChartPriceScaleDrag.IsOnAxis(surfaceWidth, x) ? UpDown : Arrow;
        // WinUI 3 does expose this protected property, but its tooling does not yet let
        // custom code assign it. Reflection keeps the normal assignment change-aware and
        // leaves the resolved arrow/up-down value observable from the UI automation test.
        try
        {
            // Reference comparison against the cached instances means the property is only
            // assigned when the shape actually changes. If the property lookup failed, the cursor
            // is left alone.
            if (Property is not null && Property.GetValue(surface) != cursor) Property.SetValue(surface, cursor);
        }
        catch (Exception) { } // swallow-ok: cursor chrome only, no state corruption
    }

    /// <summary>
    /// This only holds while UpDown stays a cached single instance; a fresh cursor per call would
    /// never compare equal.
    /// </summary>
    internal static bool ShowsUpDownForTests(UIElement surface) =>
        Property is not null && Property.GetValue(surface) == UpDown;

    /// <summary>
    /// Looked up once per type. NonPublic is included because the property is protected; if it is
    /// not found, Track does nothing and the test probe reports false.
    /// </summary>
    private static readonly PropertyInfo? Property = typeof(UIElement).GetProperty(
        "ProtectedCursor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
}
