using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace JalroLia;

/// <summary>
/// The program's start, as the XAML markup compiler would generate it (the project disables the
/// generated Main): COM wrappers first, then the Application on a UI thread whose dispatcher
/// queue carries async continuations, and App created inside it.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
