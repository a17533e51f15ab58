using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;

namespace JalroLia;

/// <summary>
/// What the XAML markup compiler would generate for DialogHeading.xaml, written by hand because
/// the compiler does not run in this build: the named element, InitializeComponent loading the
/// markup, and Connect wiring the events of the elements that carry an x:ConnectionId.
/// </summary>
public sealed partial class DialogHeading : IComponentConnector
{
    private bool _contentLoaded;

    private Grid DragTitle = null!;

    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///DialogHeading.xaml"), ComponentResourceLocation.Application);
    }

    // Each id matches the x:ConnectionId the markup gives the element.
    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1:
                ((UserControl)target).Loaded += OnLoaded;
                break;
            case 2:
                DragTitle = (Grid)target;
                DragTitle.PointerPressed += OnTitlePressed;
                DragTitle.PointerMoved += OnTitleMoved;
                DragTitle.PointerReleased += OnTitleReleased;
                DragTitle.PointerCaptureLost += OnTitleCaptureLost;
                DragTitle.PointerCanceled += OnTitleReleased;
                break;
            case 3:
                ((Button)target).Click += OnDismiss;
                break;
        }
        _contentLoaded = true;
    }

    /// <summary>The markup uses no compiled bindings, so no id has a binding connector.</summary>
    public IComponentConnector GetBindingConnector(int connectionId, object target) => null!;
}
