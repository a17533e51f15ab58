/*
 * Builds inputs for historical chart requests: a timeframe picker filled from
 * MainWindow.Timeframes, a reader for its selected value, and a date-plus-time to UTC Unix
 * milliseconds conversion.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalroLia;

internal static class HistoricalChartInputs
{
    internal static ComboBox Timeframes(string selected)
    {
        var picker = new ComboBox { Header = "Timeframe" };
        foreach (var (label, value) in MainWindow.Timeframes)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            picker.Items.Add(item);
            if (value == selected)
            {
                picker.SelectedItem = item;
            }
        }
        // Falls back to the first item when the selected value is not listed.
        if (picker.SelectedIndex < 0)
        {
            picker.SelectedIndex = 0;
        }
        return picker;
    }

    /// <summary>
    /// Returns "1m" when nothing is selected.
    /// </summary>
    internal static string Wire(ComboBox picker) => (picker.SelectedItem as ComboBoxItem)?.Tag as string ?? "1m";

    /// <summary>
    /// A null date gives 0; otherwise the time is added to the date part and read as UTC, ignoring
    /// the input's offset.
    /// </summary>
    internal static long Utc(DateTimeOffset? date, TimeSpan time) =>
        date is { } value ? new DateTimeOffset(value.Date.Add(time), TimeSpan.Zero).ToUnixTimeMilliseconds() : 0;
}
