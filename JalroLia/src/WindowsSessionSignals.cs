/*
 * Turns operating-system network-status changes and suspend/resume power notifications into calls
 * on a shared TerminalState. Each signal goes through the supplied marshal action, so state
 * updates run wherever the caller chooses. The constructor subscribes to both sources and Dispose
 * removes them. Power events come through a native callback registered with powrprof, and only
 * suspend or the two resume codes produce a lifecycle signal.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Networking.Connectivity;
using Sylerex.Desktop.V1;
using JalroLia.State;

namespace JalroLia;

/// <summary>
/// Own Windows event sources. Network changes and power suspend/resume become lifecycle signals
/// that <see cref="TerminalState"/> reduces.
/// </summary>
internal sealed class WindowsSessionSignals : IDisposable
{
    private const int PbtApmSuspend = 4;
    private const int PbtApmResumeAutomatic = 18;
    private const int PbtApmResumeSuspend = 7;
    private const uint DeviceNotifyCallback = 2;

    private readonly TerminalState _state;
    private readonly Action<Action> _marshal;
    private readonly NetworkStatusChangedEventHandler _networkHandler;
    private IntPtr _powerRegistration;
    /// <summary>
    /// Native code keeps only the raw function pointer, so this field is what keeps the delegate
    /// from being garbage-collected while the registration is live.
    /// </summary>
    private DeviceNotifyCallbackRoutine? _powerCallback;

    [DllImport("powrprof", EntryPoint = "PowerRegisterSuspendResumeNotification", SetLastError = true)]
    private static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DeviceNotifySubscribeParameters recipient, ref IntPtr registrationHandle);

    [DllImport("powrprof", EntryPoint = "PowerUnregisterSuspendResumeNotification", SetLastError = true)]
    private static extern uint PowerUnregisterSuspendResumeNotification(IntPtr registrationHandle);

    internal WindowsSessionSignals(TerminalState state, Action<Action> marshal)
    {
        _state = state;
        _marshal = marshal;

        // Network changes arrive on a WinRT thread; marshal to the dispatcher.
        _networkHandler = _ => _marshal(DispatchNetworkChange);
        NetworkInformation.NetworkStatusChanged += _networkHandler;

        _powerCallback = OnPowerNotify;
        var recipient = new DeviceNotifySubscribeParameters
        {
            Callback = Marshal.GetFunctionPointerForDelegate(_powerCallback),
            Context = IntPtr.Zero,
        };
        // The handle is written through ref; if it stays zero, Dispose skips unregistering.
        PowerRegisterSuspendResumeNotification(DeviceNotifyCallback, ref recipient, ref _powerRegistration);
    }

    private uint OnPowerNotify(IntPtr context, int notifyType, IntPtr setting)
    {
        // For example, type 4 maps to WillSleep and 18 or 7 map to DidWake. Any other type becomes
        // Unspecified and is dropped below.
        HostLifecycleChanged.Types.State lifecycle = notifyType switch
        {
            PbtApmSuspend => HostLifecycleChanged.Types.State.WillSleep,
            PbtApmResumeAutomatic or PbtApmResumeSuspend => HostLifecycleChanged.Types.State.DidWake,
            _ => HostLifecycleChanged.Types.State.Unspecified,
        };
        if (lifecycle != HostLifecycleChanged.Types.State.Unspecified)
        {
            _marshal(() =>
            {
                RunLog.Line($"power event {notifyType:X}: {lifecycle}");
                _state.NotifyLifecycle(lifecycle);
            });
        }
        // Returns 0 for every notification, whether or not a signal was raised.
        return 0;
    }

    public void Dispose()
    {
        NetworkInformation.NetworkStatusChanged -= _networkHandler;
        // A zero handle means never registered or already disposed, so a repeated Dispose does not
        // unregister twice.
        if (_powerRegistration != IntPtr.Zero)
        {
            PowerUnregisterSuspendResumeNotification(_powerRegistration);
            _powerRegistration = IntPtr.Zero;
        }
        _powerCallback = null; // let go only after unregistering
    }

    private void DispatchNetworkChange()
    {
        var profile = NetworkInformation.GetInternetConnectionProfile();
        // A null profile counts as unreachable, as do local-only and constrained access, which
        // rank below InternetAccess.
        bool reachable = profile is not null && profile.GetNetworkConnectivityLevel() >= NetworkConnectivityLevel.InternetAccess;
        RunLog.Line($"network changed: reachable={reachable}");
        _state.NotifyNetworkChanged(reachable);
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint DeviceNotifyCallbackRoutine(IntPtr context, int type, IntPtr setting);

    /// <summary>
    /// Mirrors the native subscribe parameters: the callback pointer followed by a context pointer,
    /// passed here as zero.
    /// </summary>
    private struct DeviceNotifySubscribeParameters
    {
        public IntPtr Callback;
        public IntPtr Context;
    }
}
