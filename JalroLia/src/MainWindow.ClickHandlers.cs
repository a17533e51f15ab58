/*
 * Handles clicks, double taps and drops on the main window. These edit or close order and position
 * rows, export the statement as CSV, accept indicator or algo drops on the chart, and show the
 * about, notifications, restore-original and close-by dialogs. Most handlers take their row from
 * the sender's DataContext, check State, and then await a ContentDialog. Where State can change
 * while a dialog is open, the handler checks it again after the await. The notifications and
 * close-by handlers set up shared state before showing their dialog and reset it in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using WinRT.Interop;
using System.Linq;
using Microsoft.Windows.Storage.Pickers;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Text;
using Windows.UI;
using Sylerex.Desktop.V1;
using JalroLia.State;
using Sylerex.Core.Bindings;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    private async void EditPendingOrder_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently unless the button is bound to a PendingRow that State allows to be
        // edited.
        if (sender is not FrameworkElement frameworkElement)
        {
            return;
        }

        if (frameworkElement.DataContext is not JalroLia.State.PendingRow pendingRow || !State.CanEditPendingOrder(pendingRow))
        {
            return;
        }

        await BuildPendingEditDialog(pendingRow, TradeDialAction.Modify).ShowAsync();
    }

    private async void ExportStatement_Click(object sender, RoutedEventArgs e)
    {
        // The rows are copied into an array first, so the picker and file awaits work on one fixed
        // set. An empty statement returns before any picker opens.
        JournalRow[] rows = State.StatementRows.ToArray();
        if (rows.Length == 0)
        {
            return;
        }

        FileSavePicker fileSavePicker = new FileSavePicker(AppWindow.Id)
        {
            DefaultFileExtension = ".csv"
        };
        // A period whose ToString is "Week" gives "sylerex-statement-week".
        fileSavePicker.SuggestedFileName = "sylerex-statement-" + State.SelectedStatementPeriod.ToString().ToLowerInvariant();
        fileSavePicker.FileTypeChoices.Add("CSV", new List<string> { ".csv" });
        PickFileResult pickFileResult = await fileSavePicker.PickSaveFileAsync();
        // A null result means the user cancelled the picker.
        if (pickFileResult == null)
        {
            return;
        }

        // Only IO and access errors are caught and reported in StatementStatus. Any other
        // exception leaves this async void handler uncaught.
        try
        {
            await File.WriteAllTextAsync(pickFileResult.Path, JalroLia.State.Statement.Csv(rows));
            StatementStatus.Text = "Statement exported.";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            StatementStatus.Text = "Could not save the statement to that location.";
        }
    }

    private async void Chart_Drop(object sender, DragEventArgs args)
    {
        // If the data carries both formats, the indicator format is used.
        bool isIndicator = args.DataView.Contains("application/x-sylerex-indicator");
        if (!isIndicator && !args.DataView.Contains("Sylerex.AlgoBot"))
        {
            return;
        }

        // The generation is captured before the await. If _chartViewGeneration changes while the
        // data is read, the dropped text is ignored.
        ulong generation = _chartViewGeneration;
        // The deferral keeps the drop open across the await. The finally block completes it on
        // every path, including early exits and exceptions.
        DragOperationDeferral deferral = args.GetDeferral();
        try
        {
            // Handled is set before the await, while the event is still being routed.
            args.Handled = true;
            string text = await args.DataView.GetDataAsync(isIndicator ? "application/x-sylerex-indicator" : "Sylerex.AlgoBot") as string;
            if (text != null && generation == _chartViewGeneration)
            {
                if (isIndicator)
                {
                    AddLibraryIndicator(text);
                    // Copy is reported only when the drop is used. An algo that OpenAlgoFromChart
                    // rejects leaves AcceptedOperation unchanged.
                    args.AcceptedOperation = DataPackageOperation.Copy;
                }
                else if (OpenAlgoFromChart(text))
                {
                    args.AcceptedOperation = DataPackageOperation.Copy;
                }
            }
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async void About_Click(object sender, RoutedEventArgs e)
    {
        ContentDialog dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = "JalroLia",
            Content = "JalroLia for Windows " + App.ProductVersion + "\nCore " + CoreClient.CoreVersion,
            CloseButtonText = "Close"
        };
        await dialog.ShowAsync();
    }

    private async void Notifications_Click(object sender, RoutedEventArgs e)
    {
        // While an inbox dialog is showing, _notificationsView is set, so a second click does
        // nothing.
        if (_notificationsView != null)
        {
            return;
        }

        FeedView feedView = new FeedView(RefreshNotifications, LoadMoreNotifications, Array.Empty<FrameworkElement>());
        feedView.Root.MinWidth = 360.0;
        feedView.Root.Height = 320.0;
        _notificationsView = feedView;
        // Opening the inbox clears the unread count, and State is told the inbox is open before
        // the dialog is shown.
        _scriptUnread = 0;
        State.SetNotificationInboxOpen(true);
        ContentDialog contentDialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = "Notifications",
            CloseButtonText = "Done",
            Content = feedView.Root
        };

        try
        {
            await contentDialog.ShowAsync();
        }
        finally
        {
            _notificationsView = null;
            State.SetNotificationInboxOpen(false);
        }
    }

    private async void PendingRow_DoubleTapped(object sender, DoubleTappedRoutedEventArgs args)
    {
        // OnRowButton excludes double taps that start on a button inside the row, so those leave
        // the event to the button.
        if (sender is not FrameworkElement frameworkElement
            || frameworkElement.DataContext is not JalroLia.State.PendingRow pendingRow
            || OnRowButton(args.OriginalSource, sender))
        {
            return;
        }

        // The tap is marked handled before the edit check, so it is consumed even when no dialog
        // opens.
        args.Handled = true;
        if (!State.CanEditPendingOrder(pendingRow))
        {
            return;
        }

        await BuildPendingEditDialog(pendingRow, TradeDialAction.Modify).ShowAsync();
    }

    private async void PositionRow_DoubleTapped(object sender, DoubleTappedRoutedEventArgs args)
    {
        if (sender is not FrameworkElement frameworkElement
            || frameworkElement.DataContext is not JalroLia.State.PositionRow positionRow
            || OnRowButton(args.OriginalSource, sender))
        {
            return;
        }

        args.Handled = true;
        // CanOpenRowDialog is checked by position id, and only then is the close dialog built from
        // the row.
        if (!CanOpenRowDialog(positionRow.PositionId))
        {
            return;
        }

        await TradeDialogs.BuildClose(this, positionRow).ShowAsync();
    }

    private async void PlaceOriginalPending_Click(object sender, RoutedEventArgs e)
    {
        // The notice is captured so it can be compared by reference once the dialog closes.
        PendingEditNotice notice = State.PendingOrderEditNotice;
        if (notice == null || !notice.CanRestore || State.TicketSubmissionBlocked)
        {
            return;
        }

        ContentDialog contentDialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = "Place Original Pending Order",
            Content = "Submit a new pending order with the original order values?",
            PrimaryButtonText = "Place Original",
            CloseButtonText = "Cancel"
        };
        // A different or null notice after the dialog means the pending edit changed meanwhile,
        // and the restore is skipped.
        if (await contentDialog.ShowAsync() == ContentDialogResult.Primary && State.PendingOrderEditNotice == notice)
        {
            State.RestoreOriginalPendingOrder();
        }
    }

    private async void CloseBy_Click(object sender, RoutedEventArgs e)
    {
        JalroLia.State.PositionRow row = (sender as FrameworkElement)?.DataContext as JalroLia.State.PositionRow;

        // With no opposite positions to match, no dialog is shown.
        if (row == null || State.CloseByCandidates(row.PositionId).Count == 0)
        {
            return;
        }

        ComboBox opposite = new ComboBox
        {
            Header = "Opposite position"
        };
        opposite.HorizontalAlignment = HorizontalAlignment.Stretch;
        TextBlock match = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 12.0
        };
        stackPanel.Children.Add(new TextBlock
        {
            Text = "Selected position · " + CloseByLabel(row),
            TextWrapping = TextWrapping.Wrap
        });
        stackPanel.Children.Add(opposite);
        stackPanel.Children.Add(match);
        stackPanel.Children.Add(new TextBlock
        {
            Text = "The broker settles the matched positions. The result appears in History.",
            TextWrapping = TextWrapping.Wrap
        });
        ContentDialog dialog = new ContentDialog
        {
            Title = "Close By · " + row.Symbol,
            Content = stackPanel,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            PrimaryButtonText = "Close By",
            CloseButtonText = "Cancel",
            IsPrimaryButtonEnabled = false
        };
        // The helper starts with no pair and no listed candidates.
        CloseByDialog closeBy = new CloseByDialog(row, State, dialog, match, opposite);
        opposite.SelectionChanged += closeBy.OnSelectionChanged;
        dialog.PrimaryButtonClick += closeBy.OnPrimaryButtonClick;
        // Observe lets the helper see State changes while the dialog is open. It is removed in the
        // finally block, so State holds no reference to the helper afterwards.
        State.PropertyChanged += closeBy.Observe;

        try
        {
            // Candidates are loaded into the combo box before the dialog appears.
            closeBy.RefreshCandidates();
            await dialog.ShowAsync();
        }
        finally
        {
            State.PropertyChanged -= closeBy.Observe;
            // The close-by preview in State is cleared however the dialog closes, whether by Close
            // By, Cancel or an exception.
            State.ClearCloseByPreview();
        }
    }
}
