/*
 * Starts the WinUI app: it parses command-line options, points the trace log at the output folder,
 * and creates the main window, maximising it except during self-test or snapshot runs. Options is
 * parsed once in OnLaunched, so anything that reads App.Options before launch sees the defaults.
 * RunLog collects lines in memory under a lock and writes them to disk only when Flush is called.
 * The unhandled-exception handler logs and then flushes.
 */
using System;
using System.IO;
using Microsoft.UI.Windowing;
using JalroLia.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel;

namespace JalroLia;

public partial class App : Application
{
    public static MainWindow Window { get; private set; } = null!;
    public static LaunchOptions Options { get; private set; } = new();

    internal static string ProductVersion =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public App()
    {
        InitializeComponent();
        // last-ditch trace: any exception reaching the top is logged before the process unwinds
        UnhandledException += (_, e) =>
        {
            RunLog.Line($"UNHANDLED EXCEPTION: {e.Exception}");
            RunLog.Flush();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Options = LaunchOptions.Parse(Environment.GetCommandLineArgs());
        // Lines stay buffered until Flush, so anything logged before this assignment still lands
        // in this file if no Flush has run yet.
        RunLog.Path = Path.Combine(Options.OutDir, "terminal-log.txt");
        Window = new MainWindow();
        // Self-test and snapshot runs keep the window's default size, and only plain interactive
        // launches are maximised.
        if (!Options.SelfTest && Options.SnapshotTo is null)
        {
            if (Window.AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Maximize();
        }
        Window.Activate();
    }
}

/// <summary>
/// The App resource "PnlToneBrush": the brush for a row's PnlTone in bindings, as the chart's trade
/// lanes colour it — profit, loss, else secondary text.
/// </summary>
public sealed class PnlToneBrushConverter : IValueConverter
{
    /// <summary>
    /// A null or unrecognised value falls through to the secondary-text brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language) =>
        Application.Current.Resources[value switch
        {
            PnlTone.Profit => "MxProfit",
            PnlTone.Loss => "MxLoss",
            _ => "MxSecondaryText",
        }];

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}

public sealed class LaunchOptions
{
    public string OutDir { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalroLia", "Logs");

    public bool Preview { get; private set; }
    public bool SelfTest { get; private set; }
    public string? SnapshotTo { get; private set; }
    public string? SnapshotTab { get; private set; }
    public bool SnapshotSignIn { get; private set; }
    public string? SnapshotWindow { get; private set; }
    public string? Theme { get; private set; }
    public string? StateDir { get; private set; }
    public bool PreviewConnected { get; private set; }

    public static LaunchOptions Parse(string[] args)
    {
        var opts = new LaunchOptions();
        // The loop starts at 1 because element 0 of GetCommandLineArgs is the program itself.
        // Unknown flags are skipped. A value-taking flag given as the last argument makes
        // args[++i] run past the end and throw.
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--preview": opts.Preview = true; break;
                case "--selftest": opts.SelfTest = true; break;
                case "--snapshot-to": opts.SnapshotTo = args[++i]; break;
                case "--snapshot-tab": opts.SnapshotTab = args[++i]; break;
                case "--snapshot-login-sheet": opts.SnapshotSignIn = true; break;
                case "--snapshot-window": opts.SnapshotWindow = args[++i]; break;
                // The value is always consumed: "--theme light" keeps "light", while "--theme
                // blue" skips "blue" and leaves Theme null.
                case "--theme": opts.Theme = args[++i]is"light"or"dark"? args[i]: null; break;
                case "--out": opts.OutDir = args[++i]; break;
                case "--state-dir": opts.StateDir = args[++i]; break;
                case "--preview-connected": opts.PreviewConnected = true; break;
            }
        }
        // This also runs when the folder already exists, and it ensures the log file's directory
        // is present when Flush appends.
        Directory.CreateDirectory(opts.OutDir);
        return opts;
    }
}

/// <summary>Append-only trace file.</summary>
public static class RunLog
{
    public static string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "terminal-log.txt");
    private static readonly object Gate = new();
    private static readonly System.Text.StringBuilder Buffer = new();

    public static void Line(string message)
    {
        // Local time with milliseconds, e.g. "[14:03:07.512] message".
        lock (Gate) Buffer.AppendLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
    }

    public static void Flush()
    {
        lock (Gate)
        {
            // If the append throws, Clear is not reached and the buffered lines are kept for the
            // next Flush.
            File.AppendAllText(Path, Buffer.ToString());
            Buffer.Clear();
        }
    }
}
