/*
 * Switches the app between light and dark colors at run time by writing into
 * Application.Current.Resources. Apply sets the root element's requested theme and reads the
 * actual theme that results. For each palette entry it then stores the Color resource and recolors
 * the brush of the same name in place. A second table recolors built-in control brushes, and the
 * title bar is painted where the platform allows it. Both tables pair each key with a dark and a
 * light ARGB value, and EngineBackground returns the background value for a mode without touching
 * any resources.
 */
using Windows.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace JalroLia;

// Applies the dark or light palette to the app's color resources, system brushes and title bar.
static class ThemeManager
{
    const uint DarkBackground = 0xFF101014;
    const uint LightBackground = 0xFFFFFFFF;
    const uint DarkPanel = 0xFF16171C;
    const uint LightPanel = 0xFFF4F5F7;

    /// <summary>
    /// Every key here ends in "Color"; Apply strips that suffix to find the brush of the same name,
    /// and a key without a matching SolidColorBrush only gets its Color resource updated.
    /// </summary>
    static readonly (string Key, uint Dark, uint Light)[] Palette =
    {
        ("MxBackgroundColor", DarkBackground, LightBackground),
        ("MxPanelColor", DarkPanel, LightPanel),
        ("MxSurfaceRaisedColor", 0xFF26272F, 0xFFE1E5EC),
        ("MxSurfaceChipColor", 0xFF1D1E24, LightBackground),
        ("MxRowHoverColor", 0xFF1A1B21, 0xFFECEEF2),
        ("MxChartFrameColor", 0xFF24252C, 0xFFDADDE3),
        ("MxDividerColor", 0xFF24252C, 0xFFDADDE3),
        ("MxInputBorderColor", 0xFF2E2F38, 0xFFC5CAD2),
        ("MxPrimaryTextColor", 0xFFECEDF1, 0xFF15161A),
        ("MxSecondaryTextColor", 0xFFA3A6B1, 0xFF4D5260),
        ("MxTertiaryTextColor", 0xFF82868F, 0xFF636977),
        ("MxProfitColor", 0xFF4C9BFF, 0xFF0A66E0),
        ("MxLossColor", 0xFFF57359, 0xFFBF3F2A),
        ("MxAxisLineColor", 0xFF1F2026, 0xFFE2E4E9),
        ("MxWarningTextColor", 0xFFF5B33D, 0xFF8A5A00),
        ("MxSuccessTextColor", 0xFF34C77B, 0xFF1A7A47),
        ("MxIconBlueColor", 0xFF5AA2FF, 0xFF0F6BE0),
        ("MxIconGreenColor", 0xFF3CCB86, 0xFF14804A),
        ("MxIconAmberColor", 0xFFF0B24A, 0xFFA86400),
        ("MxIconVioletColor", 0xFFA78BFA, 0xFF6A45D8),
        ("MxIconCoralColor", 0xFFF57359, 0xFFC8452F),
        ("MxIconTealColor", 0xFF80B9C8, 0xFF357888),
        ("MxDrawingColor", 0xFFFF4FD8, 0xFFD61FB0),
        ("MxBuyHoverColor", 0x294C9BFF, 0x1F0A66E0),
        ("MxBuyPressedColor", 0x474C9BFF, 0x380A66E0),
        ("MxSellHoverColor", 0x29F57359, 0x1FBF3F2A),
        ("MxSellPressedColor", 0x47F57359, 0x38BF3F2A),
    };

    /// <summary>
    /// Keys of built-in control brushes; an entry that is absent from the resources, or that is not
    /// a SolidColorBrush, is skipped.
    /// </summary>
    static readonly (string Key, uint Dark, uint Light)[] SystemBrushes =
    {
        ("ContentDialogBackground", 0xFF16171C, 0xFFFFFFFF),
        ("ContentDialogBorderBrush", 0xFF2E2F38, 0xFFCDD1D8),
        ("ContentDialogLightDismissOverlayBackground", 0x8C000000, 0x4D000000),
        ("ContentDialogSmokeFill", 0x8C000000, 0x4D000000),
        ("MenuFlyoutPresenterBackground", 0xFF1D1E24, 0xFFFFFFFF),
        ("MenuFlyoutPresenterBorderBrush", 0xFF2E2F38, 0xFFCDD1D8),
        ("FlyoutPresenterBackground", 0xFF16171C, 0xFFFFFFFF),
        ("ComboBoxDropDownBackground", 0xFF1D1E24, 0xFFFFFFFF),
        ("MenuFlyoutItemBackgroundPointerOver", 0xFF26272F, 0xFFE1E5EC),
        ("MenuBarItemBackgroundPointerOver", 0xFF26272F, 0xFFE1E5EC),
        ("ComboBoxItemBackgroundPointerOver", 0xFF26272F, 0xFFE1E5EC),
        ("ListViewItemBackgroundPointerOver", 0xFF1A1B21, 0xFFECEEF2),
        ("ListViewItemBackgroundSelected", 0xFF26272F, 0xFFE1E5EC),
        ("ListViewItemBackgroundSelectedPointerOver", 0xFF2A2B33, 0xFFD8DDE6),
        ("ControlFillColorDefaultBrush", 0xFF1D1E24, 0xFFFFFFFF),
        ("ControlFillColorSecondaryBrush", 0xFF26272F, 0xFFF4F5F7),
        ("ControlFillColorTertiaryBrush", 0xFF202128, 0xFFECEEF2),
        ("TextControlBackground", 0xFF1D1E24, 0xFFFFFFFF),
        ("TextControlBackgroundPointerOver", 0xFF202128, 0xFFF9FAFB),
        ("TextControlBackgroundFocused", 0xFF101014, 0xFFFFFFFF),
        ("TextControlBorderBrush", 0xFF2E2F38, 0xFFC5CAD2),
        ("TextControlBorderBrushPointerOver", 0xFF3A3B44, 0xFFAEB3BD),
        ("TextControlBorderBrushFocused", 0xFF4C9BFF, 0xFF0F70EE),
        ("AccentFillColorDefaultBrush", 0xFF1077F5, 0xFF0F70EE),
        ("AccentFillColorSecondaryBrush", 0xFF2A86F7, 0xFF2A80F0),
        ("AccentFillColorTertiaryBrush", 0xFF0F66D6, 0xFF0C5FCB),
        ("ToggleButtonBackgroundChecked", 0xFF26272F, 0xFFE1E5EC),
        ("ToggleButtonBackgroundCheckedPointerOver", 0xFF2E2F38, 0xFFD8DDE6),
        ("ToggleButtonBackgroundCheckedPressed", 0xFF22232A, 0xFFCFD5DF),
        ("ToggleButtonForegroundChecked", 0xFFECEDF1, 0xFF15161A),
        ("ToggleButtonForegroundCheckedPointerOver", 0xFFECEDF1, 0xFF15161A),
        ("ToggleButtonForegroundCheckedPressed", 0xFFECEDF1, 0xFF15161A),
        ("AccentButtonBackgroundDisabled", 0xFF26272F, 0xFFE1E5EC),
        ("AccentButtonForegroundDisabled", 0xFF82868F, 0xFF636977),
    };

    /// <summary>
    /// The top byte is alpha, followed by red, green and blue, and each byte cast keeps the low
    /// eight bits, so 0x8C000000 gives alpha 0x8C with all color channels zero.
    /// </summary>
    static Color C(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    internal static uint EngineBackground(bool dark)
        => dark ? DarkBackground : LightBackground;

    internal static bool Apply(string mode, Window window)
    {
        // The window's content must be a FrameworkElement, or the cast throws.
        var root = (FrameworkElement)window.Content;
        // Any mode other than "light" or "dark" requests the default theme.
        root.RequestedTheme = mode switch
        {
            "light" => ElementTheme.Light,
            "dark" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        // ActualTheme, read after the request, decides which column of both tables is used.
        bool dark = root.ActualTheme == ElementTheme.Dark;
        var resources = Application.Current.Resources;
        foreach (var (key, darkArgb, lightArgb) in Palette)
        {
            var color = C(dark ? darkArgb : lightArgb);
            resources[key] = color;
            // For "MxPanelColor", the brush name is "MxPanel".
            string name = key[..^"Color".Length];
            // The existing brush is recolored in place rather than replaced, so elements already
            // holding it pick up the new color.
            if (resources.TryGetValue(name, out var existing)
                && existing is SolidColorBrush brush)
                brush.Color = color;
        }
        foreach (var (brush, darkArgb, lightArgb) in SystemBrushes)
            if (resources.TryGetValue(brush, out var existing)
                && existing is SolidColorBrush solid)
                solid.Color = C(dark ? darkArgb : lightArgb);
        // Title bar colors are set only where customization is supported; elsewhere the title bar
        // is left unchanged.
        if (AppWindowTitleBar.IsCustomizationSupported())
        {
            var titleBar = window.AppWindow.TitleBar;
            var background = C(dark ? DarkPanel : LightPanel);
            // These foreground values equal the primary text colors in Palette.
            var foreground = C(dark ? 0xFFECEDF1 : 0xFF15161A);
            titleBar.BackgroundColor = background;
            titleBar.ButtonBackgroundColor = background;
            titleBar.InactiveBackgroundColor = background;
            titleBar.ButtonInactiveBackgroundColor = background;
            titleBar.ForegroundColor = foreground;
            titleBar.ButtonForegroundColor = foreground;
        }
        // Returns the resolved theme, true for dark, in the same form EngineBackground takes.
        return dark;
    }
}
