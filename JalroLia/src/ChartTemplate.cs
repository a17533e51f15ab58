/*
 * Immutable set of saved chart settings: its name, chart type, volume and grid flags, indicators
 * text, dark and light maps of uint values keyed by string, grid style and price-line mode.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using System.Collections.Generic;
using Windows.UI;
using Windows.UI.Popups;

namespace JalroLia
{
    internal sealed record ChartTemplate(
        string Name,
        int ChartType,
        bool ShowVolume,
        bool ShowGrid,
        string Indicators,
        Dictionary<string, uint> DarkColors,
        Dictionary<string, uint> LightColors,
        int GridStyle,
        int PriceLineMode);
}
