/*
 * Wraps a replaceable Core client so that command IDs keep rising across client restarts: each new
 * client's local IDs are shifted by the last ID issued before it opened. Starting a second session
 * or sending Shutdown retires the current client, and the next Send opens a fresh one.
 */
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

/// <summary>Disposable app-owned Core driver. Every retirement invalidates all client callbacks.</summary>
public sealed class CoreClientCommander : ICoreCommander, IDisposable
{
    private readonly CoreConfig _config;
    private readonly Action<CoreEvent> _receive;
    private readonly CoreClient.Marshal _marshal;
    private CoreClient? _client;
    private long _generation;
    private ulong _offset;
    private ulong _lastIssuedId;
    private bool _startedSession;
    private bool _disposed;

    public CoreClientCommander(CoreConfig config, Action<CoreEvent> receive, CoreClient.Marshal marshal)
    {
        _config = config.Clone();
        _receive = receive;
        _marshal = marshal;
    }

    public ulong Send(CoreCommand command)
    {
        if (_disposed) return 0;
        var starts = command.PayloadCase is CoreCommand.PayloadOneofCase.Login or CoreCommand.PayloadOneofCase.ConnectSession;
        // The client is replaced only after a session start has been sent successfully, so the
        // first Login reuses the open client.
        if (starts && _startedSession) RetireClient();
        ulong local;
        try { local = (_client ??= OpenClient()).Send(command); }
        catch (CoreCreateException) { return 0; }
        // A failed client creation or a zero local ID returns 0 and leaves the issued-ID range
        // unchanged.
        if (local == 0) return 0;

        // A first client issues local IDs 1 to 5. After it is retired, the next client opens with
        // offset 5, so its local ID 1 is returned as 6.
        _lastIssuedId = _offset + local;
        if (starts) _startedSession = true;
        if (command.PayloadCase == CoreCommand.PayloadOneofCase.Shutdown) RetireClient();
        return _lastIssuedId;
    }

    public void Cancel(ulong commandId)
    {
        // Only IDs issued by the current client are forwarded, so cancelling 3 after the offset
        // has become 5 does nothing.
        if (commandId <= _offset || commandId > _lastIssuedId) return;
        _client?.Cancel(commandId - _offset);
    }

    public void Dispose()
    {
        _disposed = true;
        RetireClient();
    }

    private CoreClient OpenClient()
    {
        var generation = Volatile.Read(ref _generation);
        var offset = _lastIssuedId;
        var client = new CoreClient(_config, coreEvent =>
        {
            // Events from a retired client are dropped, and events with CommandId 0 pass through
            // unshifted.
            if (generation != Volatile.Read(ref _generation)) return;
            if (coreEvent.CommandId != 0) coreEvent.CommandId += offset;
            _receive(coreEvent);
        }, _marshal);
        _offset = offset;
        return client;
    }

    private void RetireClient()
    {
        Interlocked.Increment(ref _generation);
        _client?.Dispose();
        _client = null;
        _startedSession = false;
    }
}
