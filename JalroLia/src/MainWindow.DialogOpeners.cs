using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using Windows.System;
using System.IO;
using System.Numerics;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Shapes;
using JalroLia.State;
using WinRT.Interop;
using Shape = Microsoft.UI.Xaml.Shapes.Shape;
using UiButton = Microsoft.UI.Xaml.Controls.Button;
using UiKeyEventArgs = Microsoft.UI.Xaml.Input.KeyRoutedEventArgs;
using UiImage = Microsoft.UI.Xaml.Controls.Image;

namespace JalroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Named presets, persisted as a JSON list in the state directory.
    /// Apply applies the selected one and keeps the dialog open; Save Current
    /// keeps the current setup under the name typed; Delete removes the
    /// selected one. <paramref name="name"/> gives each preset its display label.
    /// </summary>
    async Task ShowPresetsDialogAsync<T>(
        string title, string filename,
        Func<T, string> name, Func<string, T?> capture, Action<T> apply)
        where T : class
    {
        var path = System.IO.Path.Combine(_stateDir, filename);
        var presets = new List<T>();
        var status = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };

        try
        {
            // If the file can't be read, the dialog still opens with an empty list and the message
            // below.
            if (File.Exists(path))
                presets = JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { status.Text = "Could not read the saved layouts."; }

        var list = new ListView { MinHeight = 64, MaxHeight = 220 };

        var newName = new TextBox { Header = "Layout name", MaxLength = 40 };

        var remove = new UiButton { Content = "Delete Selected", IsEnabled = false };

        var panel = new StackPanel { Spacing = 8, MinWidth = 300 };
        panel.Children.Add(list);
        panel.Children.Add(newName);
        panel.Children.Add(remove);
        panel.Children.Add(status);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = DialogTheme,
            Title = title,
            PrimaryButtonText = "Apply",
            SecondaryButtonText = "Save Current",
            CloseButtonText = "Done",
            IsPrimaryButtonEnabled = false,
            IsSecondaryButtonEnabled = false,
            Content = panel,
        };

        void Persist(string? deleted = null)
        {
            // Merge with the file as it stands, not as the dialog opened, so
            // presets saved elsewhere meanwhile are not erased.
            var current = new List<T>();
            try
            {
                if (File.Exists(path))
                    current = JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? new();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            { return; }          // damaged file: don't half-write over unknown data

            // Deletion is matched by name, not position, because the file may hold a different
            // order or other entries.
            if (deleted is not null)
                current.RemoveAll(c => string.Equals(name(c), deleted, StringComparison.OrdinalIgnoreCase));

            // In-memory presets win over file entries with the same name, compared
            // case-insensitively; entries only in the file are kept.
            foreach (var preset in presets)
            {
                var i = current.FindIndex(c => string.Equals(
                    name(c), name(preset), StringComparison.OrdinalIgnoreCase));
                if (i >= 0) current[i] = preset;
                else current.Add(preset);
            }

            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                // Write-then-rename: a crash or a full disk mid-write must not
                // truncate the library.
                var temp = path + $".{Environment.ProcessId}.tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(current,
                    new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, path, overwrite: true);
                status.Text = "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
                or ArgumentException or NotSupportedException or PathTooLongException)
            { status.Text = "Could not save the layouts."; }
        }

        // Selection works by position, so the list and presets must stay in the same order.
        void Refresh(T? select)
        {
            list.ItemsSource = presets.Select(name).ToList();
            if (select is not null)
            { var i = presets.IndexOf(select); if (i >= 0) list.SelectedIndex = i; }
        }
        // default here is null, so nothing starts selected.
        Refresh(default);

        list.SelectionChanged += (_, _) => { remove.IsEnabled = list.SelectedIndex >= 0; dialog.IsPrimaryButtonEnabled = list.SelectedIndex >= 0; };
        // A name of only spaces keeps Save Current disabled.
        newName.TextChanged += (_, _) => dialog.IsSecondaryButtonEnabled = newName.Text.Trim() is { Length: > 0 };

        remove.Click += (_, _) =>
        {
            if (list.SelectedIndex < 0) return;
            // Read the name before RemoveAt, while the selected index still points at the deleted
            // preset.
            var deleted = name(presets[list.SelectedIndex]);
            presets.RemoveAt(list.SelectedIndex);
            Persist(deleted);
            Refresh(default);
        };

        // Save Current keeps the dialog open and selects the saved preset.
        dialog.SecondaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            var label = newName.Text.Trim();
            var value = capture(label);
            if (value is null) return;
            // A name that differs only in case replaces the existing entry in place and keeps its
            // position, so "scalp" overwrites "Scalp".
            var same = presets.FindIndex(p => string.Equals(
                name(p), name(value), StringComparison.OrdinalIgnoreCase));

            if (same >= 0) presets[same] = value;
            else presets.Add(value);

            Persist();
            Refresh(value);
            // Shows the name as capture returned it, which may differ from the trimmed text typed.
            newName.Text = name(value);
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Applying a preset keeps the dialog open: pick the next one and
            // Apply again.
            args.Cancel = true;

            if (list.SelectedIndex >= 0 && presets[list.SelectedIndex] is { } chosen)
                apply(chosen);
        };

        await dialog.ShowAsync();
    }

    /// <summary>Opens the modify dialog for a position, unless a dialog for it can't be opened now.</summary>
    async void ShowModifyPositionDialog(PositionRow row, string? draftStop, string? draftTake, TradeDialAction action)
    {
        if (!CanOpenRowDialog(row.PositionId)) return;
        await TradeDialogs.BuildModify(this, row, draftStop, draftTake, action).ShowAsync();
    }

    /// <summary>Opens the new-order dialog; only one can be open at a time.</summary>
    async void ShowNewOrderDialog(bool pending, string? pendingType, string? triggerLevel)
    {
        if (_newOrderDialog is not null) return;
        var dialog = TradeDialogs.BuildNewOrder(this, pending, pendingType, triggerLevel);
        // Set before awaiting, so a second request made while this dialog is showing returns at
        // the guard above.
        _newOrderDialog = dialog;
        try
        {
            try
            {
                // ShowAsync throws COMException when another ContentDialog is already open in the
                // window, and the request is then dropped.
                await dialog.ShowAsync();
            }
            catch (COMException)
            {
            }
        }
        finally
        {
            // Cleared even when showing fails, so a later request can open the dialog.
            _newOrderDialog = null;
        }
    }

    /// <summary>Opens the edit dialog for a pending order that may still be edited.</summary>
    async void ShowPendingEditDialog(PendingRow row, TradeDialAction action)
    {
        if (!State.CanEditPendingOrder(row)) return;
        await BuildPendingEditDialog(row, action).ShowAsync();
    }

    /// <summary>
    /// Opens the sign-in dialog (not in preview) and afterwards returns to the
    /// account that was current when it opened.
    /// </summary>
    internal async Task ShowSignInDialogAsync(SavedAccount? besideForTests)
    {
        if (_signInDialog is not null || State.IsPreview) return;
        // Captured before the dialog can switch accounts, so the account current at opening is
        // restored afterwards.
        var previous = State.CurrentAccount;
        var dialog = SignInDialog.Build(this, besideForTests);
        _signInDialog = dialog;
        try
        {
            // Any result other than Primary, including None when the dialog is closed without a
            // button, counts as dismissed by the user.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                State.SignInDismissedByUser();
        }
        finally
        {
            _signInDialog = null;
        }
        // Runs only when ShowAsync completes; if it throws, this line is not reached.
        State.ReturnToAccount(previous);
    }
}
