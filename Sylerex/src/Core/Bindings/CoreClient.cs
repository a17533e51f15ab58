using System.Runtime.InteropServices;
using Google.Protobuf;
using Sylerex.Desktop.V1;

namespace Sylerex.Core.Bindings;

/// <summary>The Core could not be created, or its native library could not be loaded.</summary>
public sealed class CoreCreateException : Exception
{
    public CoreCreateException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Managed driver over one native Core instance: commands go in serialized, events come back on the
/// Core's own thread and are parsed and handed to the receiver through the caller's marshal.
/// </summary>
public sealed class CoreClient : IDisposable
{
    /// <summary>Runs a piece of event work where the caller wants it (e.g. its UI thread).</summary>
    public delegate void Marshal(Action work);

    private readonly Action<CoreEvent> _receive;
    private readonly Marshal _marshal;
    // Held in a field so the collector cannot free it while native code may still call it.
    private readonly NativeMethods.MfxEventSink _sink;
    private nint _core;
    private volatile bool _disposed;

    public CoreClient(CoreConfig config, Action<CoreEvent> receive, Marshal marshal)
    {
        _receive = receive;
        _marshal = marshal;
        _sink = OnEvent;
        var bytes = config.ToByteArray();
        try
        {
            _core = NativeMethods.mfx_core_create(bytes, (nuint)bytes.Length);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            throw new CoreCreateException("the native Core library could not be loaded", e);
        }
        if (_core == 0) throw new CoreCreateException("the native Core refused to start");
        NativeMethods.mfx_core_set_event_sink(_core, _sink, 0);
    }

    /// <summary>The native Core's version text, or "unavailable" when the library can't be loaded.</summary>
    public static string CoreVersion
    {
        get
        {
            try { return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(NativeMethods.mfx_core_version()) ?? ""; }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return "unavailable"; }
        }
    }

    /// <summary>Returns the Core's id for the command, or 0 when nothing was sent.</summary>
    public ulong Send(CoreCommand command)
    {
        if (_disposed) return 0;
        var bytes = command.ToByteArray();
        return NativeMethods.mfx_core_send(_core, bytes, (nuint)bytes.Length);
    }

    public void Cancel(ulong commandId)
    {
        if (!_disposed) NativeMethods.mfx_core_cancel(_core, commandId);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        NativeMethods.mfx_core_destroy(_core);
        _core = 0;
    }

    private void OnEvent(nint ctx, nint bytes, nuint len)
    {
        if (_disposed) return;
        var copy = new byte[(int)len];
        System.Runtime.InteropServices.Marshal.Copy(bytes, copy, 0, copy.Length);
        CoreEvent coreEvent;
        try { coreEvent = CoreEvent.Parser.ParseFrom(copy); }
        catch (InvalidProtocolBufferException) { return; }
        _marshal(() =>
        {
            if (!_disposed) _receive(coreEvent);
        });
    }
}
