/*
 * Shows one metric as a row with a label on the left and a right-aligned value. When the value is
 * the "—" placeholder and a reason is given, the value carries that reason as a tooltip. Text
 * colours come from application resources once the control loads.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace JalroLia;

/// <summary>One metric: trader-facing label, value, and reason shown when unavailable.</summary>
public sealed class MetricLine : UserControl
{
    private readonly TextBlock _label;
    private readonly TextBlock _value;

    public MetricLine()
    {
        _label = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        _value = new TextBlock
        {
            FontSize = 14, FontFamily = new FontFamily("Segoe UI Variable Text"), FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
        };
        var grid = new Grid();
        // The label column takes the remaining width, and the value column sizes to its text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_value, 1);
        grid.Children.Add(_label);
        grid.Children.Add(_value);
        Content = grid;
        // Colours are applied on Loaded, after the control is in the tree. Missing or non-brush
        // resources leave the default foreground.
        Loaded += (_, _) => ApplyTheme();
        SetValue("—");
    }

    public string Label { get => _label.Text; set => _label.Text = value; }
    /// <summary>
    /// Read-only, because changes must go through SetValue to keep the tooltip in step.
    /// </summary>
    public string Value => _value.Text;

    public void SetValue(string value, string unavailableReason = null)
    {
        _value.Text = value;
        // Any other value, or an empty reason, clears the tooltip with null so an earlier reason
        // does not linger on a real number.
        ToolTipService.SetToolTip(_value, value == "—" && !string.IsNullOrEmpty(unavailableReason) ? unavailableReason : null);
    }

    private void ApplyTheme()
    {
        if (Application.Current.Resources["MxSecondaryText"] is Brush secondary) _label.Foreground = secondary;
        if (Application.Current.Resources["MxPrimaryText"] is Brush primary) _value.Foreground = primary;
    }
}
