/*
 * Immutable data for drawn strokes and text captions, each placed by Windows.Foundation points.
 */
namespace JalroLia;

using Windows.Foundation;

internal sealed record DrawingStroke(
    Point[] Points,
    double Width = 1.3,
    bool Filled = false,
    string? Tone = null,
    double Opacity = 1.0,
    bool Dotted = false
);

internal sealed record DrawingCaption(Point At, string Text, bool Card = false, bool Table = false, bool Centered = false);
