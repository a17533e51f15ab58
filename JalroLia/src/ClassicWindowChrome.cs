namespace JalroLia;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

/// <summary>
/// The application frame. The window's content is extended into the OS caption
/// (<c>ExtendsContentIntoTitleBar = true</c>), so the system caption buttons stay
/// OS-drawn while the caption row carries our own <see cref="TitleBar"/> and doubles
/// as the window drag handle.
/// <para>
/// What this class builds, top→bottom: the <see cref="TitleBar"/> (brand, the
/// <see cref="Tabs"/> strip and the right-side <see cref="Actions"/>), then the
/// <see cref="Body"/> filled with one page's own layout, then the compact status
/// strip (<see cref="Status"/>/<see cref="StatusDot"/>/<see cref="StatusRight"/>).
/// </para>
/// </summary>
internal sealed class ClassicWindowChrome
{
    internal Grid Root { get; } = new();
    internal TitleBar TitleBar { get; }
    internal ContentControl Tabs { get; } = new()
    {
        VerticalAlignment = VerticalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    internal StackPanel Actions { get; } = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        VerticalAlignment = VerticalAlignment.Center,
    };
    internal Border Body { get; } = new();

    /// <summary>
    /// The status strip's left text. Set through <see cref="SetStatus"/>.
    /// </summary>
    internal TextBlock Status { get; } = ClassicUi.Caption("");

    /// <summary>
    /// The status beacon. Collapsed when <see cref="Status"/> is empty, shown
    /// otherwise, tinted by <see cref="SetStatus"/>.
    /// </summary>
    internal Ellipse StatusDot { get; } = new()
    {
        Width = 6,
        Height = 6,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Right side of the status strip, for a page's contextual items.
    /// </summary>
    internal StackPanel StatusRight { get; } = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 12,
        VerticalAlignment = VerticalAlignment.Center,
    };

    internal ClassicWindowChrome(Window window, string name, string glyph)
    {
        this.Root.Background = ClassicUi.Brush("MxBackground");
        this.Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // title bar
        this.Root.RowDefinitions.Add(new RowDefinition());                              // ← our body
        this.Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // status strip

        this.TitleBar = new TitleBar
        {
            Background = ClassicUi.Brush("MxPanel"),
            Title = "Sylerex · " + name,
            IconSource = new FontIconSource { Glyph = MxIcons.Lookup(glyph).Glyph, FontFamily = MxIcons.Font },
            Content = this.Tabs,
            RightHeader = this.Actions,
        };

        // Keep the tab strip at the left of the title bar's content region.
        this.TitleBar.Resources["TitleBarContentHorizontalAlignment"] =
            HorizontalAlignment.Left;
        // Hairline divider along the caption row's bottom edge.
        var separatedTitleBar = new Border
        {
            Child = this.TitleBar,
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        this.Root.Children.Add(separatedTitleBar);
        // Row 1 is the only star row, so the body takes whatever height the auto-sized title bar
        // and status strip leave.
        Grid.SetRow(this.Body, 1);
        this.Root.Children.Add(this.Body);

        var statusStrip = new Grid
        {
            Height = 24,
            Padding = new Thickness(12, 0, 12, 0),
            ColumnSpacing = 7,
            Background = ClassicUi.Brush("MxPanel"),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        statusStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // dot
        statusStrip.ColumnDefinitions.Add(new ColumnDefinition());                           // text
        statusStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // right
        StatusDot.Fill = ClassicUi.Brush("MxTertiaryText");
        // Starts collapsed because Status starts empty and the callback above runs only when the
        // text changes.
        StatusDot.Visibility = Visibility.Collapsed;
        // Keeps the dot's visibility in step even when Status.Text is assigned directly rather
        // than through SetStatus. Only visibility follows the text; the tint changes only in
        // SetStatus.
        Status.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) =>
            StatusDot.Visibility = Status.Text.Length > 0
                ? Visibility.Visible : Visibility.Collapsed);
        Status.Foreground = ClassicUi.Brush("MxSecondaryText");
        Status.VerticalAlignment = VerticalAlignment.Center;
        Status.TextTrimming = TextTrimming.CharacterEllipsis;
        Status.TextWrapping = TextWrapping.NoWrap;
        // With no column set, the dot sits in column 0.
        statusStrip.Children.Add(StatusDot);
        Grid.SetColumn(Status, 1);
        statusStrip.Children.Add(Status);
        Grid.SetColumn(StatusRight, 2);
        statusStrip.Children.Add(StatusRight);
        Grid.SetRow(statusStrip, 2);
        this.Root.Children.Add(statusStrip);

        window.Title = "Sylerex · " + name;
        window.Content = this.Root;
        window.ExtendsContentIntoTitleBar = true;
        // Makes the TitleBar the drag region of the caption row that the window's content now
        // extends into.
        window.SetTitleBar(this.TitleBar);
    }

    internal void SetStatus(string text, string? toneKey = null)
    {
        // The text is written only when it differs, but the dot and tooltip below are refreshed on
        // every call, so a new tone applies even to the same text.
        if (Status.Text != text)
        {
            Status.Text = text;
        }

        // The tint is reset on every call, so a call without toneKey drops any earlier tone back
        // to MxTertiaryText.
        StatusDot.Fill = ClassicUi.Brush(toneKey ?? "MxTertiaryText");
        // Set here as well, because the callback does not run when the text is unchanged.
        StatusDot.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The text is trimmed with an ellipsis and never wraps, so the tooltip carries the full
        // text. A null tooltip removes it while the status is empty.
        ToolTipService.SetToolTip(this.Status, text.Length > 0 ? text : null);
    }

    /// <summary>
    /// A fresh workspace tab strip for a set of flat peer names, bottom-aligned in
    /// its host, with the first item selected.
    /// </summary>
    internal static SelectorBar TabStrip(params string[] names)
    {
        var bar = new SelectorBar { VerticalAlignment = VerticalAlignment.Bottom };
        foreach (var name in names)
        {
            bar.Items.Add(new SelectorBarItem { Text = name, FontSize = 12 });
        }

        // names must hold at least one entry; with none, Items[0] throws and no strip is returned.
        bar.SelectedItem = bar.Items[0];
        return bar;
    }
}
