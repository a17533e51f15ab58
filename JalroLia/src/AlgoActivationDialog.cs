/*
 * Builds a four-page wizard dialog that activates an algo bot on the current account: deployment
 * name, safeguards, strategy parameters, then review. One ContentDialog keeps its Next, Back and
 * Cancel buttons while the local Show function swaps each page's StackPanel into a shared host
 * control and refreshes the title, buttons and review summary. Each Next click checks the current
 * page by calling the same builders used for submission. Any FormatException they throw is written
 * to the status line. The dialog closes only after a successful activation on the last page or
 * through Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylerex.Desktop.V1;
using JalroLia.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace JalroLia;

internal static class AlgoActivationDialog
{
    internal static ContentDialog Build(FrameworkElement anchor, TerminalState state,
                                        AlgoBotLoaded detail, string? chartSymbol)
    {
        AlgoBotCard bot = detail.Card;
        // The generation and the real-money flag are captured once, so later clicks can detect
        // that the active account changed while the dialog was open.
        ulong generation = state.ChartSessionGeneration;
        bool requiresRun = state.AlgoActivationRequiresRun;
        var label    = Field("Deployment name", bot.Name);
        var capital  = Field("Allocated capital", "");
        var drawdown = Field("Max drawdown (%)", "");
        var exposure = Field("Max exposure", "");
        var leverage = Field("Leverage cap", "");
        var symbols  = Field("Allowed symbols", chartSymbol ?? "");
        var typedRun = Field("Type RUN to activate on this account", "");
        string disclosure     = AlgoConfiguration.DisclosureText(detail.DisclosuresJson);
        var acceptDisclosure  = new CheckBox { Content = "I have read and accept the risk disclosure." };
        var fields = AlgoConfiguration.ParseFields(detail.ConfigSchemaJson);
        // Each field key maps to a closure that reads its control on demand, so values are
        // gathered only when BuildParameters runs.
        var parameters = new Dictionary<string, Func<string>>();
        var account = Page(
            AlgoHubWindow.Text($"{state.DisplayBrokerName} · {state.DisplayAccountNumber}", 16, false),
            AlgoHubWindow.Text(requiresRun ? "Real-money account" : "Demo account", 12, false), label);
        var safeguards = Page(
            AlgoHubWindow.Text("These safeguards are stored with the bot. The broker does not enforce them.", 12, false),
            capital, drawdown, exposure, leverage, symbols);
        var parameterPage = Page();
        foreach (AlgoField field in fields)
        {
            var (control, read) = Parameter(field, state.QuickTradeSymbols, chartSymbol);
            parameterPage.Children.Add(control);
            // Dictionary.Add throws ArgumentException on a repeated key, so two schema fields with
            // the same key stop the dialog from being built.
            parameters.Add(field.Key, read);
        }
        if (parameters.Count == 0)
            parameterPage.Children.Add(
                AlgoHubWindow.Text("This bot has no strategy parameters.", 12, false));
        var review = AlgoHubWindow.Text("", 12, false);
        var reviewPage = Page(review);
        if (disclosure.Length > 0)
        {
            reviewPage.Children.Add(AlgoHubWindow.Text(disclosure, 12, false));
            reviewPage.Children.Add(acceptDisclosure);
        }
        if (TerminalState.IsTradingViewProduct(bot))
            reviewPage.Children.Add(AlgoHubWindow.Text(
                "Activation sets up the TradingView webhook. Its URL is shown once.", 12, false));
        // The RUN confirmation box is added only for real-money accounts, and the last-step check
        // is skipped when it is absent.
        if (requiresRun) reviewPage.Children.Add(typedRun);
        var pages = new[] { account, safeguards, parameterPage, reviewPage };
        var titles = new[]
        { "Account", "Capital & Safeguards", "Strategy Parameters", "Review & Activate" };
        var status = AlgoHubWindow.Text("", 12, false);
        var host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var content = Page(host, status);
        content.MinWidth = 325;
        // The step value indexes both pages and titles and stays between 0 and 3, because Back
        // stops at 0 and the last step closes the dialog instead of advancing.
        int step = 0;
        var dialog = new ContentDialog
        {
            XamlRoot = anchor.XamlRoot,
            RequestedTheme = anchor.ActualTheme,
            PrimaryButtonText = "Next",
            SecondaryButtonText = "Back",
            CloseButtonText = "Cancel",
            Content = new ScrollViewer
            {
                Content = content, MaxHeight = 430,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
        // Show runs after every step change and once before returning. It rebuilds the review line
        // from the current name text, so a name edited on page 0 appears on page 3.
        void Show()
        {
            host.Content = pages[step];
            dialog.Title = $"{bot.Name} · {titles[step]}";
            dialog.PrimaryButtonText = step == pages.Length - 1 ? "Activate" : "Next";
            dialog.IsSecondaryButtonEnabled = step != 0;
            review.Text = $"{label.Text.Trim()} · {state.DisplayBrokerName} · " +
                          $"{state.DisplayAccountNumber}";
            status.Text = "";
        }
        string BuildSafeguards() => AlgoConfiguration.BuildSafeguards(
            capital.Text, drawdown.Text, exposure.Text, leverage.Text, symbols.Text);
        string BuildParameters() => AlgoConfiguration.BuildParameters(
            fields, parameters.ToDictionary(pair => pair.Key, pair => pair.Value()));
        dialog.SecondaryButtonClick += (_, args) =>
        {
            // Cancelling the click keeps the dialog open, so Back only moves between pages.
            args.Cancel = true;
            if (step > 0) { step--; Show(); }
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // The close is cancelled first, and only the successful path on step 3 sets it back to
            // false.
            args.Cancel = true;
            try
            {
                // Every Next or Activate click checks this, so a session change blocks even
                // back-and-forth navigation.
                if (state.ChartSessionGeneration != generation || !state.CanLoadContent)
                    throw new FormatException("The active account changed. Reopen the setup " +
                                              "for this account.");
                switch (step)
                {
                    case 0:
                        if (string.IsNullOrWhiteSpace(label.Text))
                            throw new FormatException("Enter a deployment name.");
                        break;
                    // These results are thrown away. The calls are made only so that bad input
                    // raises FormatException before the user can advance.
                    case 1: BuildSafeguards(); break;
                    case 2: BuildParameters(); break;
                    case 3:
                        if (disclosure.Length > 0 &&
                            acceptDisclosure.IsChecked != true)
                            throw new FormatException("Accept the risk disclosure to activate " +
                                "this bot.");
                        if (requiresRun && typedRun.Text.Trim() != "RUN")
                            throw new FormatException("Type RUN to activate this bot.");
                        // Only FormatException is caught here, so other exceptions from activation
                        // are not shown in the status line. The trimmed RUN text is passed even
                        // for demo accounts.
                        if (!state.ActivateAlgoBot(bot.Id, label.Text, BuildParameters(),
                                BuildSafeguards(), typedRun.Text.Trim()))
                            throw new FormatException("The activation could not be submitted.");
                        args.Cancel = false;
                        return;
                }
                step++;
                Show();
            }
            catch (FormatException exception) { status.Text = exception.Message; }
        };
        Show();
        return dialog;
    }
    private static TextBox Field(string header, string text = "") =>
        new() { Header = header, Text = text };

    private static StackPanel Page(params FrameworkElement[] fields)
    {
        var stack = new StackPanel { Spacing = 9 };
        foreach (FrameworkElement field in fields) stack.Children.Add(field);
        return stack;
    }
    private static (FrameworkElement Control, Func<string> Read) Parameter(
        AlgoField field, IEnumerable<string> symbols, string? chartSymbol)
    {
        // A field with Label "Risk" and Unit "%" gets the label "Risk (%)". An empty unit leaves
        // the label unchanged.
        string label = field.Unit.Length > 0 ? $"{field.Label} ({field.Unit})" : field.Label;
        switch (field.Type)
        {
            case "bool" or "boolean":
                var check = new CheckBox { Content = label, IsChecked = field.Default == "true" };
                return (check, () => check.IsChecked == true ? "true" : "false");
            case "enum" or "symbol":
                // Symbol fields list the quick-trade symbols instead of the schema's choices.
                var choices = (field.Type == "symbol" ? symbols : field.Choices).ToArray();
                var combo = new ComboBox { Header = label, ItemsSource = choices,
                    SelectedIndex = Array.IndexOf(choices,
                        field.Type == "symbol" ? chartSymbol ?? field.Default : field.Default) };
                return (combo, () => combo.SelectedItem as string ?? field.Default);
            case "number" or "money" or "percent" or "symbol_multi" or "symbols":
                // A non-empty default takes precedence. Otherwise multi-symbol fields start with
                // the chart symbol and numeric fields start blank.
                var input = Field(label, field.Default.Length > 0 ? field.Default :
                    field.Type is "symbol_multi" or "symbols" ? chartSymbol ?? "" : "");
                return (input, () => input.Text);
            // Unknown field types are shown as a read-only label, and their value is always the
            // schema default.
            default:
                return (AlgoHubWindow.Text($"{label} · {field.Type}", 12, false),
                    () => field.Default);
        }
    }
}
