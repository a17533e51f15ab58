/*
 * Drives a live TerminalState through Terminal the way the core would. Each user action is checked
 * as a recorded command, and each reply is fed back as a CoreEvent carrying the id of the command
 * it answers; id 0 marks events tied to no command. The covered flows are sign-in, failure, resume
 * at launch, registration, the broker registry, disconnect, sign-out, switching and forgetting
 * accounts, and platform signals. Tokens reach the store only on SessionTokensRotated, so most
 * flows call Rotate after signing in. Second-launch cases share a TempDir between two Terminals
 * and copy tokens across by hand, because each Terminal has its own MemoryTokenStore.
 */
using JalroLia.State;
using Sylerex.Core.Bindings;
using Sylerex.Desktop.V1;
using Status = Sylerex.Desktop.V1.SessionStatusChanged.Types.Status;

namespace JalroLia.Tests;

public class SessionTests
{
    /// <summary>
    /// The refresh token is always "r1"; only the access token varies, so tests can tell sessions
    /// apart.
    /// </summary>
    private static void Rotate(Terminal t, ulong id, string access = "a1") =>
        t.Apply(id, e => e.SessionTokensRotated = new SessionTokensRotated { AccessToken = access, RefreshToken = "r1" });

    [Fact]
    public void SignInSendsLoginAndTheConnectedSessionSubscribesLoadsHistoryAndRemembersTheAccount()
    {
        var t = new Terminal();
        // The account number is trimmed, but the password is sent exactly as typed, trailing space
        // included.
        t.State.Login(Terminal.Broker, " 1001 ", "pw ");

        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.Login);
        Assert.Equal(("https://acme.example:443", "1001", "pw "), (command.Login.Endpoint, command.Login.AccountNumber, command.Login.Password));
        Assert.True(t.State.SessionCommanded);
        Assert.Equal(Status.Connecting, t.State.SessionStatus);
        // One SetWatchlist is already sent at login, before the session reports Connected.
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.SetWatchlist));
        Assert.False(t.State.IsConnectedForTrading);

        t.Status(id, Status.Connected);
        Rotate(t, id);

        Assert.True(t.State.IsConnectedForTrading);
        Assert.True(t.State.CanLoadContent);
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.LoadHistory));
        // Stored tokens are keyed by the remembered account's scope.
        Assert.Equal("a1", t.Tokens.Stored[t.State.RememberedAccounts.Single().Scope].AccessToken);
        Assert.Equal("1001", t.State.DisplayAccountNumber);
        Assert.Equal("Acme Markets", t.State.DisplayBrokerName);
    }

    [Fact]
    public void LoginFailureEndsTheSessionAndReportsTheCode()
    {
        var t = new Terminal();
        string? reported = null;
        t.State.LoginFailedReceived += code => reported = code;
        t.State.Login(Terminal.Broker, "1001", "bad");
        var id = t.Core.Last(CoreCommand.PayloadOneofCase.Login).Id;

        // The failure reply carries the Login command's id, so the state knows which session it
        // ends.
        t.Apply(id, e => e.LoginFailed = new LoginFailed { Code = "INVALID_CREDENTIALS" });

        Assert.Equal("INVALID_CREDENTIALS", reported);
        Assert.False(t.State.SessionCommanded);
        Assert.True(t.State.NeedsSignIn);
        Assert.Contains("INVALID_CREDENTIALS", t.State.Notice);
    }

    [Fact]
    public void MissingCredentialsAndAnUnsentLoginNeverStartASession()
    {
        var t = new Terminal();
        // A blank account number sends nothing and leaves only a notice.
        t.State.Login(Terminal.Broker, "  ", "pw");
        Assert.Empty(t.Core.Sent);
        Assert.Equal("Account number and password are required.", t.State.Notice);

        // While refusing, Send returns 0; the state treats that as a command the core did not take
        // and reports UNAVAILABLE without starting a session.
        t.Core.Refuse = true;
        string? reported = null;
        t.State.LoginFailedReceived += code => reported = code;
        t.State.Login(Terminal.Broker, "1001", "pw");
        Assert.Equal("UNAVAILABLE", reported);
        Assert.False(t.State.SessionCommanded);
    }

    [Fact]
    public void ARememberedSessionResumesAtLaunchWithItsStoredTokens()
    {
        using var dir = new TempDir();
        var first = new Terminal(dir.Path);
        var id = first.SignIn();
        Rotate(first, id, "stored-access");

        var next = new Terminal(dir.Path);
        foreach (var (scope, tokens) in first.Tokens.Stored) next.Tokens.Stored[scope] = tokens;

        // The remembered account comes from the shared directory and the tokens from the copied
        // store. Resume connects to that account's endpoint with both stored tokens and prefills
        // sign-in.
        Assert.True(next.State.RestoreFromMarker());
        var connect = next.Core.Last(CoreCommand.PayloadOneofCase.ConnectSession).Command.ConnectSession;
        Assert.Equal(("https://acme.example:443", "stored-access", "r1"), (connect.Endpoint, connect.AccessToken, connect.RefreshToken));
        Assert.Equal("1001", next.State.SignInPrefill?.AccountNumber);
    }

    [Fact]
    public void AResumeTheCoreRefusesOffersSignInPrefilled()
    {
        using var dir = new TempDir();
        var first = new Terminal(dir.Path);
        Rotate(first, first.SignIn());
        var next = new Terminal(dir.Path);
        foreach (var (scope, tokens) in first.Tokens.Stored) next.Tokens.Stored[scope] = tokens;
        var offered = 0;
        next.State.SignInRequested += () => offered++;

        next.State.RestoreFromMarker();
        var id = next.Core.Last(CoreCommand.PayloadOneofCase.ConnectSession).Id;
        // Failure on the ConnectSession id raises SignInRequested once and keeps the prefill for
        // the user.
        next.Apply(id, e => e.CommandFailed = new CommandFailed { Reason = CommandFailed.Types.Reason.Unavailable });

        Assert.Equal(1, offered);
        Assert.Equal("1001", next.State.SignInPrefill?.AccountNumber);
        Assert.False(next.State.SessionCommanded);
    }

    [Fact]
    public void AnUnreadableTokenStoreNeverConnectsAndIsReported()
    {
        using var dir = new TempDir();
        var first = new Terminal(dir.Path);
        Rotate(first, first.SignIn());
        var next = new Terminal(dir.Path);
        // With Fail set, Load throws, so resume returns false, marks persistence unhealthy and
        // sends no ConnectSession.
        next.Tokens.Fail = true;

        Assert.False(next.State.RestoreFromMarker());
        Assert.False(next.State.TokenPersistenceHealthy);
        Assert.Equal(0, next.Core.Count(CoreCommand.PayloadOneofCase.ConnectSession));
    }

    [Fact]
    public void RegistrationSendsOnceAndTakesOnlyItsOwnReply()
    {
        var t = new Terminal();
        t.State.RegisterAccount(Terminal.Broker, " a@b.c ", "pw", "Ann", "Lee", "+1", "US", true);
        // The second request arrives while the first is in flight and is dropped, so only the
        // first, trimmed email is sent.
        t.State.RegisterAccount(Terminal.Broker, "x@y.z", "pw", "X", "Y", "", "US", true);

        var (id, command) = t.Core.Last(CoreCommand.PayloadOneofCase.RegisterAccount);
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.RegisterAccount));
        Assert.Equal(("a@b.c", true), (command.RegisterAccount.Email, command.RegisterAccount.IsDemo));
        Assert.True(t.State.RegisterState!.InFlight);

        // A reply carrying another command's id leaves the request in flight.
        t.Apply(id + 50, e => e.RegisterResult = new RegisterResultDelivered { TradeAccount = "999" });
        Assert.True(t.State.RegisterState!.InFlight);
        t.Apply(id, e => e.RegisterResult = new RegisterResultDelivered { TradeAccount = "5005", IsDemo = true });
        Assert.True(t.State.RegisterState!.Succeeded);
        Assert.Equal("5005", t.State.RegisterState.TradeAccount);

        t.State.RegisterAccount(Terminal.Broker, "a@b.c", "pw", "Ann", "Lee", "", "US", false);
        // An error code gives generic refusal copy that does not contain the code.
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.RegisterAccount).Id,
            e => e.RegisterResult = new RegisterResultDelivered { ErrorCode = "EXISTS" });
        Assert.False(t.State.RegisterState!.Succeeded);
        Assert.Equal("Registration was refused. Please check the details and try again.", t.State.RegisterState.FailureCopy);
    }

    [Fact]
    public void ARegistrationTheCoreCannotRunFailsAndCanBeSentAgain()
    {
        var t = new Terminal();
        t.State.RegisterAccount(Terminal.Broker, "a@b.c", "pw", "Ann", "Lee", "", "US", true);
        // CommandFailed ends the in-flight request with different copy, so the same details can be
        // sent again.
        t.Apply(t.Core.Last(CoreCommand.PayloadOneofCase.RegisterAccount).Id,
            e => e.CommandFailed = new CommandFailed { Reason = CommandFailed.Types.Reason.Unavailable });

        Assert.False(t.State.RegisterState!.InFlight);
        Assert.Equal("Registration couldn't be completed. Please try again.", t.State.RegisterState.FailureCopy);
        t.State.RegisterAccount(Terminal.Broker, "a@b.c", "pw", "Ann", "Lee", "", "US", true);
        Assert.Equal(2, t.Core.Count(CoreCommand.PayloadOneofCase.RegisterAccount));
    }

    [Fact]
    public void TheBrokerRegistryIsAppliedAndFeaturedBrokersComeFirst()
    {
        var t = new Terminal();
        t.State.RefreshBrokerRegistry();
        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.RefreshBrokerRegistry));

        var registry = new BrokerRegistryChanged { Source = BrokerRegistryChanged.Types.Source.Live };
        registry.Brokers.Add(new BrokerDisplay { BrokerKey = "plain", BrokerName = "Plain" });
        // Only Broker has IsFeatured set, which is why it alone appears among the featured
        // brokers.
        registry.Brokers.Add(Terminal.Broker);
        t.Apply(0, e => e.BrokerRegistryChanged = registry);

        Assert.Equal(2, t.State.Brokers.Count);
        Assert.Equal(["acme"], t.State.FeaturedBrokers.Select(b => b.BrokerKey));
        Assert.Equal(BrokerRegistryChanged.Types.Source.Live, t.State.RegistrySource);
    }

    [Fact]
    public void DisconnectKeepsTheAccountAndItsTokens()
    {
        var t = new Terminal();
        var id = t.SignIn();
        Rotate(t, id);

        // Disconnecting sends DisconnectSession and drops the session state, but keeps the account
        // and its stored tokens.
        t.State.DisconnectSession();

        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.DisconnectSession));
        Assert.False(t.State.SessionCommanded);
        Assert.Equal(Status.Disconnected, t.State.SessionStatus);
        Assert.False(t.State.IsConnectedForTrading);
        Assert.Single(t.State.RememberedAccounts);
        Assert.Single(t.Tokens.Stored);
    }

    [Fact]
    public void DisconnectWhileConnectingCancelsTheSessionCommand()
    {
        var t = new Terminal();
        t.State.Login(Terminal.Broker, "1001", "pw");
        var id = t.Core.Last(CoreCommand.PayloadOneofCase.Login).Id;

        // The login is still pending, so its command id is cancelled as well as disconnected.
        t.State.DisconnectSession();

        Assert.Equal([id], t.Core.Cancelled);
    }

    [Fact]
    public void SignOutForgetsTheAccountAndItsTokens()
    {
        var t = new Terminal();
        Rotate(t, t.SignIn());

        // Logout disconnects like DisconnectSession, but also clears the account and its tokens.
        t.State.Logout();

        Assert.Equal(1, t.Core.Count(CoreCommand.PayloadOneofCase.DisconnectSession));
        Assert.Empty(t.State.RememberedAccounts);
        Assert.Empty(t.Tokens.Stored);
    }

    [Fact]
    public void SwitchingAccountsDisconnectsAndResumesTheOtherWithItsOwnTokens()
    {
        var t = new Terminal();
        Rotate(t, t.SignIn("1001"), "first");
        t.State.Login(Terminal.Broker, "2002", "pw");
        var second = t.Core.Last(CoreCommand.PayloadOneofCase.Login).Id;
        // The second account goes through Connecting and Connected, and is rotated so both
        // accounts hold distinct tokens.
        t.Status(second, Status.Connecting);
        t.Status(second, Status.Connected);
        Rotate(t, second, "second");
        var first = t.State.RememberedAccounts.Single(a => a.AccountNumber == "1001");
        var disconnects = t.Core.Count(CoreCommand.PayloadOneofCase.DisconnectSession);

        // Switching sends one more DisconnectSession, then connects with the first account's own
        // access token.
        t.State.SwitchAccount(first);

        Assert.Equal(disconnects + 1, t.Core.Count(CoreCommand.PayloadOneofCase.DisconnectSession));
        Assert.Equal("first", t.Core.Last(CoreCommand.PayloadOneofCase.ConnectSession).Command.ConnectSession.AccessToken);
        Assert.Equal("1001", t.State.DisplayAccountNumber);
    }

    [Fact]
    public void ForgettingRefusesTheAccountInSessionAndClearsAnother()
    {
        var t = new Terminal();
        Rotate(t, t.SignIn("1001"));
        var current = t.State.RememberedAccounts.Single();

        // Forgetting the account in session is ignored; after a disconnect, the same call removes
        // the account and its tokens.
        t.State.ForgetAccount(current);
        Assert.Single(t.State.RememberedAccounts);

        t.State.DisconnectSession();
        t.State.ForgetAccount(current);
        Assert.Empty(t.State.RememberedAccounts);
        Assert.Empty(t.Tokens.Stored);
    }

    [Fact]
    public void ACoreSignOutOfTheActiveSessionClearsItsTokens()
    {
        var t = new Terminal();
        Rotate(t, t.SignIn());

        // A Disconnected status with id 0 answers no local command, so the state treats it as the
        // core ending the session and clears the active tokens.
        t.Status(0, Status.Disconnected);

        Assert.Empty(t.Tokens.Stored);
        Assert.False(t.State.SessionCommanded);
    }

    [Fact]
    public void EventsOfAReplacedSessionWaitForTheNewSessionToStart()
    {
        var t = new Terminal();
        t.SignIn("1001");
        t.State.Login(Terminal.Broker, "2002", "pw");
        var second = t.Core.Last(CoreCommand.PayloadOneofCase.Login).Id;

        // Quotes arriving after the second Login but before its Connecting status add no watch
        // row; after Connecting, the same quotes do.
        t.Market(("EURUSD", "1.1", "1.2"));
        Assert.Empty(t.State.WatchRows);

        t.Status(second, Status.Connecting);
        t.Market(("EURUSD", "1.1", "1.2"));
        Assert.Single(t.State.WatchRows);
    }

    [Fact]
    public void PlatformSignalsReachTheCore()
    {
        var t = new Terminal();
        // Reachability and lifecycle changes are forwarded as commands even without a session.
        t.State.NotifyNetworkChanged(false);
        t.State.NotifyLifecycle(HostLifecycleChanged.Types.State.WillSleep);

        Assert.False(t.Core.Last(CoreCommand.PayloadOneofCase.NetworkChanged).Command.NetworkChanged.Reachable);
        Assert.Equal(HostLifecycleChanged.Types.State.WillSleep,
            t.Core.Last(CoreCommand.PayloadOneofCase.HostLifecycleChanged).Command.HostLifecycleChanged.State);
    }
}
