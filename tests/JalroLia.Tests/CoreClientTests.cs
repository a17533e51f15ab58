using System.Collections.Concurrent;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;

namespace JalroLia.Tests;

public class CoreClientTests
{
    private static (CoreClient Client, BlockingCollection<CoreEvent> Events, Func<int> Marshalled) Open()
    {
        var events = new BlockingCollection<CoreEvent>();
        var marshalled = 0;
        var client = new CoreClient(new CoreConfig { Platform = "test" }, events.Add, work =>
        {
            Interlocked.Increment(ref marshalled);
            work();
        });
        return (client, events, () => Volatile.Read(ref marshalled));
    }

    [Fact]
    public void PingComesBackAsPongWithTheSentIdThroughTheMarshal()
    {
        var (client, events, marshalled) = Open();
        using (client)
        {
            var id = client.Send(new CoreCommand { Ping = new Ping { Nonce = "n-1" } });

            Assert.NotEqual(0UL, id);
            Assert.True(events.TryTake(out var reply, TimeSpan.FromSeconds(5)));
            Assert.Equal(CoreEvent.PayloadOneofCase.Pong, reply!.PayloadCase);
            Assert.Equal("n-1", reply.Pong.Nonce);
            Assert.Equal(id, reply.CommandId);
            Assert.Equal(1, marshalled());
        }
    }

    [Fact]
    public void CommandWithoutABrokerComesBackAsCommandFailed()
    {
        var (client, events, _) = Open();
        using (client)
        {
            client.Send(new CoreCommand { Ping = new Ping() });
            var id = client.Send(new CoreCommand { RefreshBrokerRegistry = new RefreshBrokerRegistry() });

            Assert.True(events.TryTake(out var first, TimeSpan.FromSeconds(5)));
            Assert.True(events.TryTake(out var failed, TimeSpan.FromSeconds(5)));
            Assert.True(failed!.Sequence > first!.Sequence);
            Assert.Equal(id, failed.CommandId);
            Assert.Equal(CommandFailed.Types.Reason.Unavailable, failed.CommandFailed.Reason);
        }
    }
}
