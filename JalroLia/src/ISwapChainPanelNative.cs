using System.Runtime.InteropServices;

namespace JalroLia;

/// <summary>
/// The SwapChainPanel's native COM side (microsoft.ui.xaml.media.dxinterop.h), through which the
/// chart engine's swap chain is handed to the panel.
/// </summary>
[ComImport]
[Guid("63aad0b8-7c24-40ff-85a8-640d944cc325")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ISwapChainPanelNative
{
    [PreserveSig]
    int SetSwapChain(nint swapChain);
}
