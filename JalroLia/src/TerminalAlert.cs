/*
 * Shows a modal Windows task dialog with a title, body and severity icon, and falls back to
 * MessageBoxW when the task dialog cannot be used. Show blocks until the dialog closes, while
 * Dismiss posts a close request to the recorded window handle. The dialog callback records that
 * handle on creation and clears it on destruction. The volatile _dismissed flag covers a Dismiss
 * that arrives before the handle exists or before Show starts. Success alerts use an icon drawn at
 * run time, and ShowTaskDialog destroys that icon after the dialog returns.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Controls;

namespace JalroLia;

// Native task dialog that can be closed from another thread by posting WM_CLOSE to its window.
sealed record TerminalAlert(string Title, string Body, InfoBarSeverity Severity)
{
    /// <summary>
    /// Window handle of the open task dialog; it is zero before creation and after destruction, and
    /// is read and written through Volatile.
    /// </summary>
    nint _handle;
    // Dismissal can be requested before the dialog records its HWND; the flag keeps that request.
    volatile bool _dismissed;

    const uint GW_OWNER = 4;
    const uint WM_CLOSE = 0x0010;
    const uint TDN_CREATED = 0;
    const uint TDN_DESTROYED = 5;
    const int S_OK = 0;
    const uint MB_ICONERROR = 0x10;
    const uint MB_ICONWARNING = 0x30;
    const uint MB_ICONINFORMATION = 0x40;
    const uint SWP_NOSIZE = 0x0001;
    const uint SWP_NOZORDER = 0x0004;
    const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// Mirrors the native task dialog configuration, which is declared with one-byte packing, so
    /// field order and packing must stay as they are for Size to match; strings marshal as UTF-16
    /// pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    struct Config
    {
        public uint Size;
        public nint Owner;
        public nint Instance;
        public Flags Flags;
        public uint CommonButtons;
        public string Caption;
        public nint Icon;
        public string Heading;
        public string Body;
        public uint ButtonCount;
        public nint Buttons;
        public int DefaultButton;
        public uint RadioCount;
        public nint Radios;
        public int DefaultRadio;
        public nint Verification;
        public nint ExpandedInfo;
        public nint ExpandedText;
        public nint CollapsedText;
        public nint FooterIcon;
        public nint Footer;
        /// <summary>
        /// Marshalled as a native function pointer that the dialog calls for each notification.
        /// </summary>
        public DialogCallback Callback;
        public nint CallbackData;
        public uint Width;
    }

    [Flags]
    enum Flags : uint
    {
        UseIconHandle = 0x0002,
        AllowCancel = 0x0008,
        CenterOnOwner = 0x1000,
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate int DialogCallback(nint hwnd, uint message, nuint wParam, nint lParam, nint data);

    // TD_WARNING_ICON, TD_ERROR_ICON and TD_INFORMATION_ICON: MAKEINTRESOURCE(-1), (-2) and (-3).
    const int WarningIcon = 65535;
    const int ErrorIcon = 65534;
    const int InformationIcon = 65533;

    [DllImport("comctl32.dll", ExactSpelling = true)]
    static extern int TaskDialogIndirect(in Config config, nint button, nint radio, nint verified);
    [DllImport("user32.dll")]
    static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(nint hwnd, string text, string caption, uint type);
    [DllImport("user32.dll")]
    static extern bool PostMessageW(nint hwnd, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint hwnd, out Rect bounds);
    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")]
    static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(
        nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    internal nint Handle => Volatile.Read(ref _handle);

    // Center the dialog over its owner, then clamp it into the work area of the owner's display.
    static void Center(nint hwnd)
    {
        var owner = GetWindow(hwnd, GW_OWNER);
        // If either rectangle cannot be read, the dialog keeps the position the system gave it.
        if (!GetWindowRect(owner, out var anchor)
            || !GetWindowRect(hwnd, out var bounds))
            return;
        int width = bounds.Right - bounds.Left;
        int height = bounds.Bottom - bounds.Top;
        // For example, an owner spanning 0 to 1000 and a dialog 400 wide give x = 0 + (1000 - 400)
        // / 2 = 300.
        int x = anchor.Left + (anchor.Right - anchor.Left - width) / 2;
        int y = anchor.Top + (anchor.Bottom - anchor.Top - height) / 2;
        var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // MONITOR_DEFAULTTONEAREST: the owner may momentarily span two displays.
        if (GetMonitorInfoW(MonitorFromWindow(owner, 2u), ref monitorInfo))
        {
            var work = monitorInfo.Work;
            // Math.Max keeps the upper bound at least as large as the lower one, because
            // Math.Clamp throws when min exceeds max; a dialog wider than the work area is pinned
            // to its left edge.
            x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - width));
            y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));
        }
        // Only the position changes: size and z-order are kept, and the dialog is not activated.
        SetWindowPos(hwnd, 0, x, y, 0, 0, SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOSIZE);
    }

    internal void Dismiss()
    {
        // The flag is set before the handle is read, while the callback stores the handle before
        // reading the flag, so at least one side sees the other and the close request is not lost.
        _dismissed = true;
        var hwnd = Handle;
        if (hwnd != 0) PostMessageW(hwnd, WM_CLOSE, 0, 0);
    }

    int OnDialogMessage(nint hwnd, uint message, nuint wParam, nint lParam, nint data)
    {
        switch (message)
        {
            case TDN_CREATED:
                Center(hwnd);
                // The handle is published only after centering, so a Dismiss arriving in between
                // still reads zero and depends on the flag check below.
                Volatile.Write(ref _handle, hwnd);
                // A dismissal requested before the handle was recorded closes the dialog now.
                if (_dismissed) Dismiss();
                break;
            case TDN_DESTROYED:
                // Clearing the handle stops a later Dismiss from posting to a destroyed window.
                Volatile.Write(ref _handle, 0);
                break;
        }
        return S_OK;
    }

    internal void Show(nint owner)
    {
        // An alert that was dismissed before it was shown never opens.
        if (_dismissed) return;
        try
        {
            // Failing results that Marshal.ThrowExceptionForHR raises as ExternalException, and a
            // loaded comctl32 without TaskDialogIndirect, lead to the fallback; other exceptions
            // propagate to the caller.
            ShowTaskDialog(owner);
        }
        catch (Exception exception) when (
            exception is ExternalException or EntryPointNotFoundException)
        {
            // Without the task dialog, fall back to a plain Windows message box.
            RunLog.Line($"Task dialog unavailable (0x{exception.HResult:X8}). Using a Windows message box.");
            // Checked again because Dismiss may have arrived while the task dialog attempt was
            // failing.
            if (_dismissed) return;
            uint type = Severity switch
            {
                InfoBarSeverity.Warning => MB_ICONWARNING,
                InfoBarSeverity.Error => MB_ICONERROR,
                _ => MB_ICONINFORMATION,
            };
            MessageBoxW(owner, Body, Title, type);
        }
    }

    void ShowTaskDialog(nint owner)
    {
        // Only success alerts get a drawn icon; zero means the stock icons below are used.
        var successIcon = Severity == InfoBarSeverity.Success ? MakeSuccessIcon() : 0;
        var configuration = new Config
        {
            Size = (uint)Marshal.SizeOf<Config>(),
            Owner = owner,
            Flags = Flags.AllowCancel | Flags.CenterOnOwner
                | (successIcon == 0 ? 0 : Flags.UseIconHandle),
            CommonButtons = 1,
            Caption = "JalroLia",
            Heading = Title,
            Body = Body,
            Callback = OnDialogMessage,
            Icon = successIcon != 0 ? successIcon : Severity switch
            {
                InfoBarSeverity.Error => ErrorIcon,
                InfoBarSeverity.Warning => WarningIcon,
                _ => InformationIcon,
            },
        };
        try
        {
            // TaskDialogIndirect returns only once the dialog has closed, so the finally destroys
            // the icon after closing, and also when the call fails.
            Marshal.ThrowExceptionForHR(TaskDialogIndirect(in configuration, 0, 0, 0));
        }
        finally
        {
            if (successIcon != 0) DestroyIcon(successIcon);
        }
    }

    // Green disc with a white tick, drawn at 64 × 64 pixels.
    static nint MakeSuccessIcon()
    {
        using var bitmap = new System.Drawing.Bitmap(64, 64);
        using var g = System.Drawing.Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(20, 128, 66));
        // The disc is inset 4 pixels on each side, so its diameter is 64 - 2 × 4 = 56.
        g.FillEllipse(fill, 4, 4, 56, 56);
        using var pen = new System.Drawing.Pen(System.Drawing.Color.White, 5)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
        };
        g.DrawLines(pen, new[]
        {
            new System.Drawing.Point(17, 32),
            new System.Drawing.Point(27, 42),
            new System.Drawing.Point(47, 22),
        });
        // GetHicon creates a separate icon handle owned by the caller, so the bitmap can be
        // disposed here while ShowTaskDialog destroys the handle later.
        return bitmap.GetHicon();
    }
}
