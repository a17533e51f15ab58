/*
 * Lets the user drag the enclosing dialog card by its title, by moving the card's Translation. A
 * left-button press finds the ancestor named BackgroundElement, captures the pointer on DragTitle,
 * and records the press point, the card position and its translation. Moves by that pointer shift
 * the card, release drops capture, and losing capture ends the drag. On load the host is stretched
 * horizontally, and dismissing hides the enclosing ContentDialog.
 */
namespace JalroLia;

using System;
using System.Numerics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

public sealed partial class DialogHeading : UserControl
{
    /// <summary>
    /// _card and _pointer are set together on press and cleared together on capture loss; a null
    /// _pointer means no drag is running.
    /// </summary>
    FrameworkElement _card;
    uint? _pointer;
    Point _start;
    Vector3 _original;
    Point _origin;

    public DialogHeading()
    {
        InitializeComponent();
    }

    void OnTitlePressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(null);

        // A second press during a drag, or a press without the left button, is ignored.
        if (_pointer is not null || !point.Properties.IsLeftButtonPressed)
            return;

        for (DependencyObject node = VisualTreeHelper.GetParent(this); node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is not FrameworkElement card || card.Name != "BackgroundElement")
                continue;
            // If capture fails, nothing is recorded, so later moves are ignored.
            if (!DragTitle.CapturePointer(e.Pointer))
                return;

            _card = card;
            _pointer = e.Pointer.PointerId;
            _start = point.Position;
            _origin = card.TransformToVisual(null).TransformPoint(default);
            _original = card.Translation;
            e.Handled = true;
            return;
        }
    }

    void OnTitleMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_pointer != e.Pointer.PointerId || _card is null)
            return;

        var end = e.GetCurrentPoint(null).Position;
        var size = XamlRoot.Size;
        // Keeps the card's left edge inside the root width. For example, with origin 100, press at
        // 150 and pointer at 50, the result is 0; with a root width of 800 and a card width of
        // 300, the cap is 500.
        double x = Math.Clamp(_origin.X + end.X - _start.X, 0, Math.Max(0, size.Width - _card.ActualWidth));
        double y = Math.Clamp(_origin.Y + end.Y - _start.Y, 0, Math.Max(0, size.Height - _card.ActualHeight));

        // The offset is added to the press-time translation, so the card moves by the clamped
        // distance.
        _card.Translation = _original + new Vector3((float)(x - _origin.X), (float)(y - _origin.Y), 0);
        e.Handled = true;
    }

    void OnTitleReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_pointer != e.Pointer.PointerId)
            return;
        DragTitle.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    void OnTitleCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_pointer != e.Pointer.PointerId)
            return;
        // Drag state is cleared only here, so the drag ends whenever capture goes away.
        _pointer = null;
        _card = null;
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        for (DependencyObject node = VisualTreeHelper.GetParent(this); node is not null; node = VisualTreeHelper.GetParent(node))
        {
            // Every ContentPresenter up to the first ContentControl ancestor is stretched, and the
            // loop stops at that ContentControl.
            if (node is ContentPresenter presenter)
                presenter.HorizontalAlignment = HorizontalAlignment.Stretch;
            if (node is ContentControl control)
                control.HorizontalAlignment = control.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            else
                continue;
            return;
        }
    }

    void OnDismiss(object sender, RoutedEventArgs e)
    {
        for (DependencyObject node = VisualTreeHelper.GetParent(this); node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is not ContentDialog dialog)
                continue;
            dialog.Hide();
            return;
        }
    }
}
