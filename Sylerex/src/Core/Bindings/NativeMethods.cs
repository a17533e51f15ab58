/*
 * Declares the cdecl entry points into the native library. A core handle is created from config
 * bytes and later destroyed. Event callbacks are registered on it with a context pointer. Command
 * bytes are sent, each returning a ulong id that cancel accepts.
 */
using System.Runtime.InteropServices;

namespace Sylerex.Core.Bindings;

/// <summary>Raw P/Invoke surface over the versioned native ABI.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// .NET's library probing resolves this bare name, adding each platform's usual file prefix and
    /// extension.
    /// </summary>
    internal const string Dll = "sylerex_abi";

    /// <summary>Raw event delivery callback.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void MfxEventSink(nint ctx, nint bytes, nuint len);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_core_create(byte[] config, nuint len);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_core_destroy(nint core);

    /// <summary>
    /// Callers must keep the sink delegate referenced while native code may invoke it, because the
    /// marshaled function pointer does not root it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_core_set_event_sink(nint core, MfxEventSink sink, nint ctx);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong mfx_core_send(nint core, byte[] command, nuint len);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mfx_core_cancel(nint core, ulong commandId);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mfx_core_version();
}
