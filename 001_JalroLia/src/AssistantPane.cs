using JalroLia.State;
using Microsoft.UI.Xaml.Controls;

namespace JalroLia;

// PLACEHOLDER (to be completed): the assistant's pane.
public sealed class AssistantPane : UserControl
{
    public void Initialize(TerminalState state) { }
}
