/*
 * Builds a round, 128-pixel pop-up dial for acting on a chart trade: four ring segments report a
 * chosen TradeDialAction through the select callback, and a centre button calls dismiss. The
 * constructor draws the background disc, then each segment with its label, then the button.
 * Segment outlines come from Segment, which places its corners with At. When the control loads,
 * AnimateEntrance scales, rotates and fades the whole dial in about its centre, using the
 * CompositeTransform set up in the constructor.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace JalroLia;

internal sealed class ChartTradeDial : Canvas
{
    // Four segments forming a ring around a dismiss button in the centre.
    internal const double Diameter = 128;
    private const double OuterRadius = 64;
    private const double InnerRadius = 19;
    private const double Gap = 1.6;
    /// <summary>
    /// Kept as a field so AnimateEntrance can animate the same transform that the constructor
    /// installs as RenderTransform.
    /// </summary>
    private readonly CompositeTransform _entrance;
    internal ChartTradeDial(bool pending, Action<TradeDialAction> select, Action dismiss)
    {
        _entrance = new CompositeTransform();
        (Width, Height) = (Diameter, Diameter);
        RenderTransformOrigin = new Point(.5, .5);
        RenderTransform = _entrance;
        // Marks presses anywhere on the dial as handled, so they stop here and do not bubble to
        // the parent.
        PointerPressed += (_, args) => args.Handled = true;
        Children.Add(new Ellipse { Width = Diameter, Height = Diameter, Fill = Res("MxInputBorder") });

        // Angles follow At's screen axes, where y grows downward: 270 is the top, 0 the right, 90
        // the bottom and 180 the left.
        segment(TradeDialAction.TakeProfit, "TP", "Place take profit", 270, "MxProfit");
        segment(TradeDialAction.Close, pending ? "Cancel" : "Close", pending ? "Cancel pending order" : "Close position", 0, "MxLoss");
        segment(TradeDialAction.StopLoss, "SL", "Place stop loss", 90, "MxLoss");
        segment(TradeDialAction.Modify, "Modify", pending ? "Modify pending order" : "Edit stop loss and take profit", 180, "MxPrimaryText");
        const double size = 32;
        var close = new Button
        {
            Content = new Ico { Kind = "x", FontSize = 11 }, Width = size, Height = size,
            Padding = new Thickness(0), CornerRadius = new CornerRadius(size / 2), BorderThickness = new Thickness(0),
            Background = Res("MxSurfaceChip"), Foreground = Res("MxSecondaryText")
        };
        close.Resources["ButtonBackground"] = Res("MxSurfaceChip");
        close.Resources["ButtonBackgroundPointerOver"] = Res("MxSurfaceRaised");
        close.Resources["ButtonBackgroundPressed"] = Res("MxSurfaceRaised");
        AutomationProperties.SetName(close, "Dismiss trade dial");
        ToolTipService.SetToolTip(close, "Close this menu");
        close.Click += (_, _) => dismiss();
        // 64 - 16 = 48 centres the 32-pixel button, which fits inside the 19-pixel inner radius of
        // the ring.
        SetLeft(close, OuterRadius - size / 2);
        SetTop(close, OuterRadius - size / 2);
        Children.Add(close);
        Loaded += (_, _) => AnimateEntrance();
        return;

        void segment(TradeDialAction action, string title, string description, double centre, string tone)
        {
            var rest = Res("MxPanel");
            var hover = Res("MxSurfaceRaised");
            // Each segment spans 90 degrees less Gap at both ends; for centre 270 that is 226.6 to
            // 313.4, leaving 3.2 degrees between neighbours.
            var shape = new Microsoft.UI.Xaml.Shapes.Path { Data = Segment(centre - 360.0 / 4 / 2 + Gap, centre + 360.0 / 4 / 2 - Gap), Fill = rest };
            ToolTipService.SetToolTip(shape, description);
            AutomationProperties.SetName(shape, description);
            shape.PointerEntered += (_, _) => shape.Fill = hover;
            shape.PointerExited += (_, _) => shape.Fill = rest;
            shape.Tapped += (_, args) =>
            {
                args.Handled = true;
                select(action);
            };
            Children.Add(shape);
            // Segment labels never take input away from the segment beneath them.
            var label = new Grid { Width = 48, Height = 20, IsHitTestVisible = false };
            label.Children.Add(new TextBlock
            {
                Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Res(tone), IsTextScaleFactorEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            // Labels sit midway through the ring, at radius 41.5; for the top segment that is (64,
            // 22.5), which the 48 by 20 box is centred on.
            var point = At((OuterRadius + InnerRadius) / 2, centre);
            SetLeft(label, Math.Round(point.X - 24)); SetTop(label, Math.Round(point.Y - 10));
            Children.Add(label);
        }
    }

    private static Brush Res(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private static Point At(double radius, double degrees)
    {
        var angle = degrees * Math.PI / 180;
        // Returns a point relative to the dial's top-left corner, offset by OuterRadius so that
        // radius 0 is the centre.
        return new Point(OuterRadius + radius * Math.Cos(angle), OuterRadius + radius * Math.Sin(angle));
    }

    private static Microsoft.UI.Xaml.Media.PathGeometry Segment(double start, double end)
    {
        // The outer edge is one pixel inside the background ellipse, so a thin rim of that ellipse
        // stays visible around the segments.
        const double a = OuterRadius - 1;
        var arc = new ArcSegment { Point = At(a, end), Size = new Size(a, a), SweepDirection = SweepDirection.Clockwise };
        // Traces the outer arc clockwise from start to end, goes inward to the inner radius, then
        // runs counterclockwise back along the inner arc; closing the figure draws the final
        // inward edge at start.
        var figure = new PathFigure
        {
            StartPoint = At(a, start),
            Segments = { arc, new LineSegment { Point = At(InnerRadius, end) },
                new ArcSegment { Point = At(InnerRadius, start), Size = new Size(InnerRadius, InnerRadius), SweepDirection = SweepDirection.Counterclockwise } },
            IsClosed = true
        };
        return new Microsoft.UI.Xaml.Media.PathGeometry { Figures = { figure } };
    }

    private void AnimateEntrance()
    {
        var animation = new Storyboard();
        // Every animation runs for 450 ms with the same ease-out, so rotation, scale and opacity
        // finish together.
        add(_entrance, "Rotation", -35, 0);
        add(_entrance, "ScaleX", .72, 1);
        add(_entrance, "ScaleY", .72, 1);
        add(this, "Opacity", 0, 1);
        animation.Begin();
        return;
        void add(DependencyObject target, string property, double from, double to)
        {
            var item = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromMilliseconds(450)), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(item, target); Storyboard.SetTargetProperty(item, property);
            animation.Children.Add(item);
        }
    }
}
