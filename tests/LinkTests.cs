/*
 * Runs a real LinkClient against a MacStandIn peer over loopback, covering pairing, refusals, clip
 * transfer both ways, unpairing from each side, mDNS discovery, endpoint parsing and status
 * summaries. The fixture is also the client's ILinkLog, so client log lines and the peer's Said
 * lines land in one queue, which WaitFor reads in arrival order. xUnit builds a fresh instance per
 * test, so each test gets its own peer, in-memory pairing store and started client from
 * InitializeAsync. PairAsync walks both sides through confirmation and serves as setup for tests
 * that need a live paired link.
 */
using System.Collections.Concurrent;
using Tailfeather.Link;
using Tailfeather.Link.Clipboard;
using Tailfeather.Link.Diagnostics;
using Tailfeather.Link.Discovery;
using Tailfeather.Link.Identity;
using Tailfeather.Link.Pairing;
using Tailfeather.Stubs;
using Xunit;

namespace Tailfeather.Tests;

public sealed class LinkTests : IAsyncLifetime, ILinkLog
{
    // Mono makes RSA keys slowly, so the tests share theirs.
    private static readonly RsaLinkIdentity PcKey = new(new System.Security.Cryptography.RSACryptoServiceProvider(2048));
    private static readonly RsaLinkIdentity MacKey = new(new System.Security.Cryptography.RSACryptoServiceProvider(2048));

    /// <summary>
    /// Unique per test instance and handed to every MacStandIn this fixture creates, including
    /// replacements.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "tailfeather-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Take removes each line, so a line consumed by one WaitFor can never satisfy a later one;
    /// waits must follow the order the lines are produced.
    /// </summary>
    private readonly BlockingCollection<string> said = [];
    /// <summary>
    /// Reassigned by tests that restart the peer, which is why Endpoint reads its port on each use.
    /// </summary>
    private MacStandIn mac = null!;
    private LinkClient client = null!;
    private readonly MemoryStore store = new();

    public Task InitializeAsync()
    {
        mac = NewMac();
        client = new LinkClient(new LinkClientOptions
        {
            Identity = PcKey,
            PairingStore = store,
            LocalName = "Test PC",
            Discovery = new MdnsDiscovery(this),
            Log = this,
        });
        client.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await client.DisposeAsync();
        mac.Dispose();
    }

    [Fact]
    public async Task PairingShowsTheSameCodeOnBothSidesAndStoresTheMac()
    {
        PairedMac paired = await PairAsync();

        // The pairing result must carry the peer's Id as its fingerprint, and the store must hold
        // exactly that one entry.
        Assert.Equal(mac.Id, paired.Fingerprint);
        Assert.Equal([paired], store.LoadPairedMacs());
        // The peer reports the connection using the client's LocalName.
        WaitFor("connected Test PC");
    }

    /// <summary>
    /// With pairing closed the first attempt is refused; with it open, the first attempt occupies
    /// the peer and the second is refused as busy.
    /// </summary>
    [Theory]
    [InlineData(false, "pairing-closed")]
    [InlineData(true, "busy")]
    public async Task AMacThatCannotPairNowRefusesWithItsReason(bool open, string code)
    {
        mac.PairingOpen = open;
        if (open)
        {
            await client.BeginPairingAsync(Endpoint, default);
        }

        LinkException error = await Assert.ThrowsAsync<LinkException>(() => client.BeginPairingAsync(Endpoint, default));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task TheMacsCancelEndsPairingAsCancelledFromThePeer()
    {
        mac.PairingOpen = true;
        PairingSession session = await client.BeginPairingAsync(Endpoint, default);
        // Waiting for the code line ensures the peer's cancel lands inside a running session
        // rather than before one exists.
        WaitFor("code");
        await mac.Run("cancel");

        LinkException error = await Assert.ThrowsAsync<LinkException>(() => session.Completion);
        // FromPeer separates a cancel sent by the Mac from one made locally.
        Assert.Equal(("cancelled", true), (error.Code, error.FromPeer));
    }

    [Fact]
    public async Task AMacWhoseSignatureFailsIsRefused()
    {
        mac.Dispose();
        // ForgingIdentity shows MacKey's public key but signs with PcKey, so the client's
        // signature check fails during BeginPairingAsync itself.
        mac = NewMac(new ForgingIdentity());
        mac.PairingOpen = true;

        LinkException error = await Assert.ThrowsAsync<LinkException>(() => client.BeginPairingAsync(Endpoint, default));
        Assert.Equal("bad-handshake", error.Code);
    }

    [Fact]
    public async Task ClipsCrossEachWay()
    {
        await PairAsync();
        TaskCompletionSource<ClipContent> received = new();
        client.ClipReceived += (_, e) => received.TrySetResult(e.Content);

        SendResult result = await client.SendClipAsync(ClipContent.Create("from the PC", null, DateTimeOffset.UtcNow)!, default);
        // The command text holds a backslash and an n, while the received clip holds a real
        // newline, so the peer's text command turns the escape into a line break.
        await mac.Run("text a\\nb");

        Assert.Equal(ClipSendOutcome.Sent, result.Outcome);
        WaitFor("text from Test PC: from the PC");
        Assert.Equal("a\nb", System.Text.Encoding.UTF8.GetString((await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).TextUtf8!));
    }

    [Fact]
    public async Task AClipOverTheLimitIsNotSent()
    {
        // One byte over the limit; the outcome is TooLarge even though no Mac has been paired.
        ClipContent clip = ClipContent.Create(null, new byte[LinkClient.MaxClipBytes + 1], DateTimeOffset.UtcNow)!;

        Assert.Equal(ClipSendOutcome.TooLarge, (await client.SendClipAsync(clip, default)).Outcome);
    }

    [Fact]
    public async Task UnpairingHereTellsTheMac()
    {
        PairedMac paired = await PairAsync();

        await client.UnpairAsync(paired);

        WaitFor("unpaired by Test PC");
        Assert.Empty(store.LoadPairedMacs());
    }

    [Theory]
    [InlineData("unpair", UnpairReason.RejectedByMac)]
    [InlineData("forget", UnpairReason.MacForgotUs)]
    public async Task TheMacEndingThePairingUnpairsItHere(string command, UnpairReason reason)
    {
        await PairAsync();
        TaskCompletionSource<UnpairReason> unpaired = new();
        client.Unpaired += (_, e) => unpaired.TrySetResult(e.Reason);

        await mac.Run(command);
        // The client only learns the outcome after the link drops; RetryNow reconnects at once
        // rather than waiting for the next scheduled attempt, and the Unpaired event is expected
        // after that.
        Await(() => client.Statuses.Single().State != LinkClientState.Connected);
        client.RetryNow();

        Assert.Equal(reason, await unpaired.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(client.PairedMacs);
        Assert.Equal(LinkClientState.NotPaired, client.Statuses.Single().State);
    }

    [Fact]
    public async Task DiscoveryFindsTheMacAndReadsItsState()
    {
        MdnsDiscovery discovery = new(this);

        // Other Macs may answer on the network, so the peer is picked out by Id; the second call
        // filters by Id itself and must return exactly one entry.
        DiscoveredMac closed = (await discovery.DiscoverAsync(TimeSpan.FromSeconds(1), null, default)).Single(m => m.Id == mac.Id);
        mac.PairingOpen = true;
        DiscoveredMac open = (await discovery.DiscoverAsync(TimeSpan.FromSeconds(5), mac.Id, default)).Single();

        Assert.Equal(new DiscoveredMac("Test Mac", Endpoint, mac.Id, false, true), closed);
        Assert.True(open.PairingOpen);
    }

    [Fact]
    public async Task APairedMacOnAnotherPortIsFoundAgainByItsId()
    {
        await PairAsync();
        mac.Dispose();
        Await(() => client.Statuses.Single().State == LinkClientState.Disconnected);
        // The new peer is bound to a different port than the one stored at pairing time.
        mac = NewMac();

        client.RetryNow();

        WaitFor("connected Test PC");
        // The stored entry keeps its earlier port, so the connection can only have come from
        // finding the Mac again by its Id.
        Assert.NotEqual(client.PairedMacs.Single().Port, mac.Port);
    }

    /// <summary>
    /// A missing port defaults to 52801 and surrounding spaces are trimmed; port 0, ports above
    /// 65535, extra colons, inner spaces and empty text are all rejected.
    /// </summary>
    [Theory]
    [InlineData("mac.local", "mac.local:52801")]
    [InlineData(" 10.0.0.5:6000 ", "10.0.0.5:6000")]
    [InlineData("mac:0", null)]
    [InlineData("mac:70000", null)]
    [InlineData("a:b:c", null)]
    [InlineData("my mac", null)]
    [InlineData("", null)]
    public void EndpointsParseHostAndOptionalPort(string text, string? expected)
    {
        Assert.Equal(expected, LinkEndpoint.TryParse(text, out LinkEndpoint endpoint) ? endpoint.ToString() : null);
    }

    [Fact]
    public void SummariesDescribeOneLinkAndCountSeveral()
    {
        // No statuses reads as starting, a single one names its Mac, and several are counted as
        // connected of total.
        LinkStatus up = new(LinkClientState.Connected, "A"), down = new(LinkClientState.Disconnected, "B");

        Assert.Equal("Starting…", LinkStatus.Summarize([]));
        Assert.Equal("B is not reachable", LinkStatus.Summarize([down]));
        Assert.Equal("Connected to 1 of 2 Macs", LinkStatus.Summarize([up, down]));
        Assert.Equal("Connected to 2 Macs", LinkStatus.Summarize([up, up]));
    }

    /// <summary>
    /// Always points at the current peer, so it follows a restarted peer to its new port.
    /// </summary>
    private LinkEndpoint Endpoint => new("127.0.0.1", mac.Port);

    private MacStandIn NewMac(ILinkIdentity? identity = null)
    {
        // Subscribing before returning means no line from the new peer is missed by WaitFor.
        MacStandIn created = new(folder, "Test Mac", 0, identity ?? MacKey);
        created.Said += said.Add;
        return created;
    }

    private async Task<PairedMac> PairAsync()
    {
        mac.PairingOpen = true;
        PairingSession session = await client.BeginPairingAsync(Endpoint, default);
        // The peer prints the code without spaces, so a FormattedCode of "123 456" must match the
        // line "code 123456 for Test PC".
        Assert.Equal("code " + session.FormattedCode.Replace(" ", "") + " for Test PC", WaitFor("code"));
        session.Confirm();
        await mac.Run("confirm");
        PairedMac paired = await session.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        // Completion can finish before the status reaches Connected, so callers get a link that is
        // fully up.
        Await(() => client.Statuses.Single().State == LinkClientState.Connected);
        return paired;
    }

    /// <summary>
    /// Lines not starting with the prefix are discarded; after 10 seconds in total Take throws
    /// OperationCanceledException, failing the test.
    /// </summary>
    private string WaitFor(string prefix)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
        while (true)
        {
            string line = said.Take(timeout.Token);
            if (line.StartsWith(prefix, StringComparison.Ordinal))
            {
                return line;
            }
        }
    }

    /// <summary>
    /// SpinUntil just returns false on timeout; checking the condition again turns that into an
    /// assertion failure.
    /// </summary>
    private static void Await(Func<bool> condition)
    {
        SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10));
        Assert.True(condition());
    }

    /// <summary>
    /// The "log " prefix keeps client log lines from matching peer prefixes such as "code" or
    /// "connected"; the level is ignored.
    /// </summary>
    void ILinkLog.Write(LinkLogLevel level, string message) => said.Add("log " + message);

    /// <summary>
    /// Holds the list last saved, so tests can compare what the client persisted by record
    /// equality.
    /// </summary>
    private sealed class MemoryStore : IPairingStore
    {
        private IReadOnlyList<PairedMac> macs = [];

        public IReadOnlyList<PairedMac> LoadPairedMacs() => macs;

        public void SavePairedMacs(IReadOnlyList<PairedMac> macs) => this.macs = macs;
    }

    /// <summary>Shows one key and signs with another, as a Mac that does not hold its key would.</summary>
    private sealed class ForgingIdentity : ILinkIdentity
    {
        public string Fingerprint => MacKey.Fingerprint;
        public byte[] PublicKey => MacKey.PublicKey;

        public byte[] Sign(byte[] data) => PcKey.Sign(data);
    }
}
