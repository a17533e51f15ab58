/*
 * Shows a filterable list of indicator schemas from the catalog, narrowed by a category picker and
 * a search box. An indicator is requested through the Add button, a double-tap or a drag. The
 * first two raise IndicatorRequested with the selected schema id. A drag puts that id into the
 * drag data under a custom format. Filter rebuilds the list on every search or category change,
 * and the close button only raises CloseRequested.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation.Metadata;

namespace JalroLia;

/// <summary>Searchable Indicators tab; indicators are added by button, double-click or drag-drop.</summary>
public sealed class IndicatorLibraryPane : UserControl
{
    /// <summary>
    /// Drop targets read the dragged schema id under this format key.
    /// </summary>
    internal const string DragFormat = "application/x-sylerex-indicator";
    private readonly TextBox _search;
    private readonly ComboBox _category;
    private readonly ListView _list;

    internal event Action<string> IndicatorRequested;
    internal event Action CloseRequested;

    public IndicatorLibraryPane()
    {
        _search = new TextBox { PlaceholderText = "Search indicators" };
        _category = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _list = new ListView { CanDragItems = true };

        var panel = new Grid { RowSpacing = 7, Padding = new Thickness(12) };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Rows hold the header, search, category, list and Add button. Only the list row is
        // star-sized, so it takes the remaining height.
        panel.RowDefinitions.Add(new RowDefinition());
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["MxBackground"];

        var header = new Grid();
        header.Children.Add(new TextBlock { Text = "Indicator Library", VerticalAlignment = VerticalAlignment.Center });
        var close = new Button { Content = new Ico { Kind = "x", FontSize = 13 }, HorizontalAlignment = HorizontalAlignment.Right };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(close, "Close indicator library");
        close.Click += (_, _) => CloseRequested?.Invoke();
        header.Children.Add(close);

        // An empty tag means no category filter, which Filter treats as matching every schema.
        _category.Items.Add(new ComboBoxItem { Content = "All categories", Tag = "" });
        foreach (var (id, name) in IndicatorManager.Catalog.Categories) _category.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        _category.SelectedIndex = 0;
        _list.DisplayMemberPath = "Name";
        // Only the first dragged item is used. Its id is offered as a copy, so the drop side
        // receives an id rather than the schema object.
        _list.DragItemsStarting += (_, args) =>
        {
            if (args.Items.FirstOrDefault() is IndicatorSchema schema) { args.Data.SetData(DragFormat, schema.Id); args.Data.RequestedOperation = DataPackageOperation.Copy; }
        };
        _list.DoubleTapped += (_, _) => AddSelected();
        var add = new Button { Content = "Add to Chart", IsEnabled = false };
        add.Click += (_, _) => AddSelected();
        // The Add button stays disabled until a schema is selected.
        _list.SelectionChanged += (_, _) => add.IsEnabled = _list.SelectedItem is IndicatorSchema;
        _search.TextChanged += (_, _) => Filter();
        _category.SelectionChanged += (_, _) => Filter();

        panel.Children.Add(header); Place(_search, 1); Place(_category, 2); Place(_list, 3); Place(add, 4);
        Content = panel;
        // SelectedIndex was set before the SelectionChanged handler was attached, so no filter ran
        // then. This explicit call fills the list the first time.
        Filter();

        // Sets the row before adding the element, so each control lands in its own row of the
        // panel.
        void Place(FrameworkElement element, int row) { Grid.SetRow(element, row); panel.Children.Add(element); }
    }

    /// <summary>
    /// Does nothing when nothing is selected, so a double-tap on empty space raises no request.
    /// </summary>
    private void AddSelected() { if (_list.SelectedItem is IndicatorSchema schema) IndicatorRequested?.Invoke(schema.Id); }
    private void Filter()
    {
        // A missing selection or a missing tag falls back to "", which means all categories.
        var category = (_category.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // An empty or whitespace-only query becomes "". Contains("") is true, so every schema
        // passes the text test. For example, "rsi" matches any name or id containing "RSI"
        // regardless of case.
        var query = _search.Text.Trim();
        _list.ItemsSource = IndicatorManager.Catalog.Schemas.Where(schema =>
            (category.Length == 0 || schema.Category == category) && (schema.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || schema.Id.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
    }
}
