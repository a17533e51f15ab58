/*
 * These tests run CoreClient directly, and through CoreClientCommander, against core bindings with
 * no broker configured. Events go into a BlockingCollection, and the marshal delegate counts its
 * calls before running the work inline. Every wait is capped at five seconds, so a missing reply
 * fails the test instead of hanging it. The commander tests check that command ids keep rising
 * after a second session start, and that a sign-in no broker can serve ends as a login failure on
 * TerminalState.
 */
using System.Collections.Concurrent;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;

namespace JalroLia.Tests;

public class CoreClientTests
{
    /// <summary>
    /// Returns the client, the collected events and a reader for how many times the marshal ran.
    /// </summary>
    private static (CoreClient Client, BlockingCollection<CoreEvent> Events, Func<int> Marshalled) Open()
    {
        var events = new BlockingCollection<CoreEvent>();
        var marshalled = 0;
        var client = new CoreClient(new CoreConfig { Platform = "test" }, events.Add, work =>
        {
            // Interlocked here and Volatile.Read below keep the count correct if the marshal runs
            // on a different thread from the test.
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

            // Send returns a non-zero id, which the pong echoes as CommandId.
            Assert.NotEqual(0UL, id);
            Assert.True(events.TryTake(out var reply, TimeSpan.FromSeconds(5)));
            Assert.Equal(CoreEvent.PayloadOneofCase.Pong, reply!.PayloadCase);
            Assert.Equal("n-1", reply.Pong.Nonce);
            Assert.Equal(id, reply.CommandId);
            // Delivering the one pong took exactly one marshal call.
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
            // Without a broker, this refresh cannot be served and is answered with CommandFailed.
            var id = client.Send(new CoreCommand { RefreshBrokerRegistry = new RefreshBrokerRegistry() });

            Assert.True(events.TryTake(out var first, TimeSpan.FromSeconds(5)));
            Assert.True(events.TryTake(out var failed, TimeSpan.FromSeconds(5)));
            // The failure comes after the pong with a higher Sequence.
            Assert.True(failed!.Sequence > first!.Sequence);
            Assert.Equal(id, failed.CommandId);
            Assert.Equal(CommandFailed.Types.Reason.Unavailable, failed.CommandFailed.Reason);
        }
    }
}

public class CoreClientCommanderTests
{
    [Fact]
    public void ASecondSessionStartRetiresTheClientWhileIdsKeepRising()
    {
        var events = new BlockingCollection<CoreEvent>();
        using var commander = new JalroLia.State.CoreClientCommander(new CoreConfig(), events.Add, work => work());

        var ping = commander.Send(new CoreCommand { Ping = new Ping { Nonce = "a" } });
        // With no broker, this Login is refused; both the pong and the refusal are taken before
        // the session starts.
        var login = commander.Send(new CoreCommand { Login = new Login { AccountNumber = "1" } });
        Assert.True(events.TryTake(out var pong, TimeSpan.FromSeconds(5)));
        Assert.True(events.TryTake(out var refused, TimeSpan.FromSeconds(5)));
        // Starting a session retires the current client, but the ids still go on from 3.
        var connect = commander.Send(new CoreCommand { ConnectSession = new ConnectSession() });
        var after = commander.Send(new CoreCommand { Ping = new Ping { Nonce = "b" } });
        // Take with a token cancelled after 5000 ms limits each wait for the two replies.
        var replies = new[] { events.Take(new CancellationTokenSource(5000).Token), events.Take(new CancellationTokenSource(5000).Token) };

        Assert.Equal([1UL, 2UL, 3UL, 4UL], [ping, login, connect, after]);
        Assert.Equal((1UL, 2UL), (pong!.CommandId, refused!.CommandId));
        Assert.Equal([3UL, 4UL], replies.Select(reply => reply.CommandId));
        // The last reply is the pong for nonce "b", sent after the session start.
        Assert.Equal("b", replies[1].Pong.Nonce);
    }

    [Fact]
    public void ASignInThatNoBrokerServesEndsAsALoginFailure()
    {
        var events = new BlockingCollection<CoreEvent>();
        using var commander = new JalroLia.State.CoreClientCommander(new CoreConfig(), events.Add, work => work());
        // TerminalState is constructed with false and fed events from the real commander.
        var state = new JalroLia.State.TerminalState(false, new MemoryTokenStore(), commander);
        string? failure = null;
        state.LoginFailedReceived += code => failure = code;

        state.Login(new BrokerDisplay { BrokerKey = "b", GrpcEndpoint = "https://b" }, "1001", "pw");
        // Events are applied until LoginFailedReceived fires or five seconds pass with no event.
        while (failure is null && events.TryTake(out var coreEvent, TimeSpan.FromSeconds(5)))
            state.Apply(coreEvent);

        Assert.Equal("UNAVAILABLE", failure);
        // After the failure, no session is left commanded and the notice asks to try again.
        Assert.False(state.SessionCommanded);
        Assert.Equal("Could not start a session. Please try again.", state.Notice);
    }
}
