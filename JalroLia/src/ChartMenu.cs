using JalroLia.State;
using Microsoft.UI.Xaml.Controls;

namespace JalroLia;

/// <summary>
/// Builders for the chart's menu items and their icons. Which entries exist, and what each one does, stays
/// with the calling code.
/// </summary>
internal static class ChartMenu
{
    internal static Ico Icon(string kind, string? tone = null) => MxIcons.Menu(kind, tone);

    /// <summary>
    /// The glyph overload resolves its icon through Icon with no tone.
    /// </summary>
    internal static MenuFlyoutItem Action(string text, string glyph, Action run, bool enabled = true) =>
        Action(text, Icon(glyph), run, enabled);

    internal static MenuFlyoutItem Action(string text, IconElement icon, Action run, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = icon };
        item.IsEnabled = enabled;
        // The item keeps a reference to run, which is invoked on every click.
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>
    /// The sub item starts empty; the caller adds its entries.
    /// </summary>
    internal static MenuFlyoutSubItem Group(string text, string glyph) =>
        new() { Text = text, Icon = Icon(glyph) };

    /// <summary>The drawing tool's own glyph at 14px, from the same renderer the drawing menus use.</summary>
    internal static IconElement DrawingIcon(ChartDrawingTool tool) =>
        ChartDrawingMenus.ToolIcon(tool, 14);

    /// <summary>Four bars of unequal height, for volume, in blue, built from plain rectangles.</summary>
    internal static IconElement VolumeIcon() => Shape("blue",
        new Windows.Foundation.Rect(2.3, 9, 1.4, 5),
        new Windows.Foundation.Rect(5.8, 5, 1.4, 9),
        new Windows.Foundation.Rect(9.3, 8, 1.4, 6),
        new Windows.Foundation.Rect(12.8, 3, 1.4, 11));

    /// <summary>
    /// All rectangles go into one GeometryGroup and are painted with a single tone brush. In
    /// VolumeIcon, 9+5, 5+9, 8+6 and 3+11 all end at 14, so the bars share a baseline.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.PathIcon Shape(string tone, params Windows.Foundation.Rect[] rectangles)
    {
        var group = new Microsoft.UI.Xaml.Media.GeometryGroup();
        foreach (var rectangle in rectangles)
        {
            group.Children.Add(new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = rectangle });
        }
        var icon = new Microsoft.UI.Xaml.Controls.PathIcon { Data = group };
        icon.Foreground = MxIcons.ToneBrush(tone);
        return icon;
    }
}
