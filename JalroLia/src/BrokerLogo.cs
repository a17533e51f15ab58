using System.Linq;
using JalroLia.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Sylerex.Desktop.V1;

namespace JalroLia;

/// <summary>A broker logo tile: the broker's monogram sits in a rounded well, and the logo bitmap fades in over
/// it once decoded. Hidden from the automation tree as raw content.</summary>
internal sealed class BrokerLogo : Grid
{
    /// <summary>
    /// Without a usable logo address the tile shows only the monogram and no picture is requested.
    /// With size 40, the corners round to 9 (8.8), the monogram is 14 (14.4) and the picture margin
    /// is 4.
    /// </summary>
    internal BrokerLogo(BrokerDisplay broker, double size)
    {
        Width = size;
        Height = size;
        VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        var well = new Border
        {
            CornerRadius = new CornerRadius(Math.Round(size * 0.22)),
            Background = ClassicUi.Brush("MxPanel"),
            BorderBrush = ClassicUi.Brush("MxDivider"),
            BorderThickness = new Thickness(1),
        };
        Children.Add(well);

        // The font size never drops below 8. Text scaling is off so the monogram stays inside the
        // fixed-size tile.
        var monogram = new TextBlock
        {
            Text = BrokerPicker.Monogram(broker.BrokerName),
            FontSize = Math.Max(8, Math.Round(size * 0.36)),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ClassicUi.Brush("MxSecondaryText"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false,
        };
        Children.Add(monogram);

        var address = BrokerPicker.LogoUri(broker.LogoUrl);
        if (address is null)
        {
            return;
        }
        HasAddress = true;
        // The logo is decoded at the tile's logical width rounded up (31.5 gives 32), not at the
        // image's full size.
        var image = new BitmapImage
        {
            DecodePixelType = DecodePixelType.Logical,
            DecodePixelWidth = (int)Math.Ceiling(size),
        };
        // The picture starts fully transparent, so the monogram shows through until the image
        // opens.
        var picture = new Image
        {
            Source = image,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(Math.Round(size * 0.1)),
            Opacity = 0,
        };
        image.ImageOpened += (_, _) =>
        {
            // The picture sits on a light well of its own and the monogram is hidden for good.
            well.Background = PictureWell;
            picture.Opacity = 1;
            monogram.Visibility = Visibility.Collapsed;
            PictureShown = true;
        };
        // On failure the picture is collapsed, the monogram stays and PictureShown stays false.
        image.ImageFailed += (_, _) => picture.Visibility = Visibility.Collapsed;
        // The source is set only after both handlers are attached.
        image.UriSource = address;
        Children.Add(picture);
    }

    private static readonly SolidColorBrush PictureWell =
        new(Windows.UI.Color.FromArgb(255, 244, 245, 247));

    /// <summary>Whether the broker carried a usable logo address; without one no picture is requested.</summary>
    internal bool HasAddress { get; }

    /// <summary>Whether the picture, rather than the monogram, is what the tile shows.</summary>
    internal bool PictureShown { get; private set; }
}
