// STAND-IN for CommunityToolkit.WinUI.Controls.GridSplitter, which is not served here. A thin bar
// placed in its own row or column of a Grid; dragging it resizes the row or column beside it.
// Only what the terminal's markup and code use: its placement, Visibility and the drag.
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace CommunityToolkit.WinUI.Controls;

public partial class GridSplitter : Grid
{
    private Point? _start;
    private double _startSize;
    private bool _columns;
    private object? _definition;
    private int _sign;

    public GridSplitter()
    {
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += (_, e) => Finish(e);
        PointerCaptureLost += (_, _) => _start = null;
        Loaded += (_, _) => ProtectedCursor = InputSystemCursor.Create(
            IsColumnSplitter ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.SizeNorthSouth);
    }

    /// <summary>A splitter taller than it is wide sits between columns; otherwise between rows.</summary>
    private bool IsColumnSplitter => ActualHeight > ActualWidth;

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        if (Parent is not Grid grid) return;
        _columns = IsColumnSplitter;
        (_definition, _sign) = Neighbour(grid);
        if (_definition is null) return;
        _start = e.GetCurrentPoint(grid).Position;
        _startSize = _definition is ColumnDefinition column ? column.ActualWidth : ((RowDefinition)_definition).ActualHeight;
        CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_start is not { } start || Parent is not Grid grid || _definition is null) return;
        var now = e.GetCurrentPoint(grid).Position;
        var delta = _columns ? now.X - start.X : now.Y - start.Y;
        var size = new GridLength(Math.Max(0, _startSize + _sign * delta));
        if (_definition is ColumnDefinition column) column.Width = size;
        else ((RowDefinition)_definition).Height = size;
        e.Handled = true;
    }

    private void Finish(PointerRoutedEventArgs e)
    {
        if (_start is null) return;
        _start = null;
        ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// The definition the drag resizes: the one before the splitter unless it is star-sized and the
    /// one after is not, so that the fixed-size panel beside a star-sized area is the one that moves.
    /// The sign is +1 when dragging away from that definition grows it.
    /// </summary>
    private (object? Definition, int Sign) Neighbour(Grid grid)
    {
        if (_columns)
        {
            var index = Grid.GetColumn(this);
            var before = index > 0 ? grid.ColumnDefinitions[index - 1] : null;
            var after = index + 1 < grid.ColumnDefinitions.Count ? grid.ColumnDefinitions[index + 1] : null;
            if (before is not null && (!before.Width.IsStar || after is null || after.Width.IsStar)) return (before, 1);
            return (after, -1);
        }
        var row = Grid.GetRow(this);
        var above = row > 0 ? grid.RowDefinitions[row - 1] : null;
        var below = row + 1 < grid.RowDefinitions.Count ? grid.RowDefinitions[row + 1] : null;
        if (above is not null && (!above.Height.IsStar || below is null || below.Height.IsStar)) return (above, 1);
        return (below, -1);
    }
}
