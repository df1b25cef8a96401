/*
 * Keeps a background loop for each paired Mac that connects, reads messages, and retries after a
 * pause. Start loads the paired Macs from the store, and Add starts a RunAsync task for each.
 * Every try optionally rediscovers the Mac by its fingerprint, handshakes in "link" mode, then
 * hands incoming clips to ClipReceived until the connection ends. The links list and started flag
 * are guarded by gate; each MacLink's Connection, Status and Pause are set by its loop and read by
 * the other members. Pairing goes through BeginPairingAsync and a PairingSession, which calls
 * OnPaired. Removal saves the store and cancels that link's Stop; DisposeAsync cancels closing, to
 * which every Stop is linked, and waits for all loops.
 */
using System.Text.Json.Nodes;
using Tailfeather.Link.Clipboard;
using Tailfeather.Link.Diagnostics;
using Tailfeather.Link.Discovery;
using Tailfeather.Link.Identity;
using Tailfeather.Link.Pairing;

namespace Tailfeather.Link;

public sealed class LinkClientOptions
{
    /// <summary>
    /// Supplies this PC's fingerprint, public key and nonce signature for each handshake.
    /// </summary>
    public required ILinkIdentity Identity { get; init; }
    public required IPairingStore PairingStore { get; init; }
    /// <summary>
    /// Sent as the name in this PC's hello.
    /// </summary>
    public required string LocalName { get; init; }

    /// <summary>Finds each paired Mac again by its id; without it a Mac is reached at its stored address.</summary>
    public IMacDiscovery? Discovery { get; init; }

    /// <summary>
    /// When null, log messages are dropped.
    /// </summary>
    public ILinkLog? Log { get; init; }
}

/// <summary>This PC's side of the link: pairing, and one retried link to each paired Mac.</summary>
public sealed class LinkClient(LinkClientOptions options) : IAsyncDisposable
{
    /// <summary>The most text and image together that one clip may carry.</summary>
    public const long MaxClipBytes = 16 << 20;

    /// <summary>
    /// Wait between a failed or dropped link and the next try; RetryNow can end it early.
    /// </summary>
    private static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long each try waits for the Mac's mDNS answer before falling back to the stored address.
    /// </summary>
    private static readonly TimeSpan FindTime = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Guards links and started. Events are raised outside the lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Parent of every link's Stop source, so cancelling it stops all loops at once.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly List<MacLink> links = [];
    private bool started;

    public event EventHandler? StatusChanged;
    public event EventHandler<LinkUnpairedEventArgs>? Unpaired;
    public event EventHandler<ClipReceivedEventArgs>? ClipReceived;

    public IReadOnlyList<PairedMac> PairedMacs
    {
        get
        {
            lock (gate)
            {
                // A copy taken under the lock, so callers can enumerate it while links change.
                return links.Select(l => l.Mac).ToList();
            }
        }
    }

    /// <summary>One status a paired Mac; once started with none paired, a single "not paired" one.</summary>
    public IReadOnlyList<LinkStatus> Statuses
    {
        get
        {
            lock (gate)
            {
                // Empty before Start, so a status is never shown for a client that is not running.
                return !started ? []
                    : links.Count == 0 ? [new LinkStatus(LinkClientState.NotPaired)]
                    : links.Select(l => l.Status).ToList();
            }
        }
    }

    public void Start()
    {
        lock (gate)
        {
            // A second Start does nothing, so loops are never started twice.
            if (started)
            {
                return;
            }

            started = true;
            foreach (PairedMac mac in options.PairingStore.LoadPairedMacs())
            {
                Add(mac);
            }
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ends every pause between tries, so each dropped link is tried again now.</summary>
    public void RetryNow()
    {
        // Cancelling Pause ends only the delay; Stop is untouched, so the loop goes straight on to
        // another try.
        lock (gate)
        {
            foreach (MacLink link in links)
            {
                try
                {
                    // Pause is null until a link first drops; the loop's using can dispose it
                    // between this read and Cancel.
                    link.Pause?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }

    public async Task<SendResult> SendClipAsync(ClipContent content, CancellationToken cancellationToken)
    {
        // Checked before any work, so an oversized clip never touches a connection.
        if (content.Size > MaxClipBytes)
        {
            return new SendResult(ClipSendOutcome.TooLarge);
        }

        LinkConnection[] connected;
        lock (gate)
        {
            // Links that are not connected have a null Connection and drop out; the snapshot lets
            // the sends await outside the lock.
            connected = [.. links.Select(l => l.Connection).OfType<LinkConnection>()];
        }

        // Built once and sent to every Mac.
        JsonObject message = LinkProtocol.Clip(content);
        int sent = 0;
        foreach (LinkConnection connection in connected)
        {
            try
            {
                await connection.SendAsync(message, cancellationToken);
                // Counted per Mac, so one failed Mac does not stop the others.
                sent++;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                Log(LinkLogLevel.Warning, "A clip could not be sent: " + e.Message);
            }
        }

        // Sent when at least one Mac took the clip, e.g. with two connected Macs and one failing
        // send.
        return new SendResult(sent > 0 ? ClipSendOutcome.Sent : ClipSendOutcome.NotConnected);
    }

    /// <summary>Tells the Mac, when it is connected, then forgets it here.</summary>
    public async Task UnpairAsync(PairedMac mac)
    {
        MacLink? link;
        lock (gate)
        {
            // Matched by fingerprint; a Mac with no link is left alone.
            link = links.Find(l => l.Mac.Fingerprint == mac.Fingerprint);
        }

        // The Mac is told only while connected; a failed send is logged, and the local removal
        // still happens.
        if (link?.Connection is { } connection)
        {
            try
            {
                await connection.SendAsync(LinkProtocol.Message("unpair"));
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                Log(LinkLogLevel.Warning, mac.Name + " was not told of the unpairing: " + e.Message);
            }
        }

        if (link is not null)
        {
            // Saves the store, stops the loop, and raises Unpaired and StatusChanged.
            Remove(link, UnpairReason.UnpairedHere);
        }
    }

    public async Task<PairingSession> BeginPairingAsync(LinkEndpoint endpoint, CancellationToken cancellationToken)
    {
        (LinkConnection connection, PeerHello mac, byte[] nonce) = await HandshakeAsync(endpoint, "pair", null, cancellationToken);
        Log(LinkLogLevel.Information, "Pairing with " + mac.Name + " at " + endpoint + ".");
        // Arguments are in the order PairingCode expects: PC key, Mac key, PC nonce, Mac nonce.
        string code = LinkProtocol.PairingCode(options.Identity.PublicKey, mac.Key, nonce, mac.Nonce);
        // The Mac's id becomes the stored fingerprint and the dialed endpoint becomes its stored
        // address.
        return new PairingSession(connection, new PairedMac(mac.Name, mac.Id, endpoint.Host, endpoint.Port), code, OnPaired);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels every Stop token, which disposes each live connection and ends each loop.
        closing.Cancel();
        Task[] running;
        lock (gate)
        {
            // Snapshot under the lock; the wait happens outside it so the loops can still take
            // gate while finishing.
            running = [.. links.Select(l => l.Running)];
        }

        await Task.WhenAll(running);
    }

    /// <summary>
    /// Called by PairingSession once pairing completes. Pairing again with a known Mac replaces its
    /// link with a fresh one carrying the new name and address.
    /// </summary>
    private void OnPaired(PairedMac mac)
    {
        MacLink? old;
        lock (gate)
        {
            old = links.Find(l => l.Mac.Fingerprint == mac.Fingerprint);
            // When the Mac was not paired, old is null and nothing is removed.
            links.Remove(old!);
            Add(mac);
            options.PairingStore.SavePairedMacs([.. links.Select(l => l.Mac)]);
        }

        // The old loop is stopped after the lock is released, outside the section that mutated the
        // list.
        old?.Stop.Cancel();
        Log(LinkLogLevel.Information, "Paired with " + mac.Name + ".");
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Callers hold gate, as Start and OnPaired do. Stop is linked to closing so disposal reaches
    /// this loop too.
    /// </summary>
    private void Add(PairedMac mac)
    {
        MacLink link = new(mac, CancellationTokenSource.CreateLinkedTokenSource(closing.Token));
        links.Add(link);
        // Task.Run keeps the loop's synchronous start from running inside the caller's lock.
        link.Running = Task.Run(() => RunAsync(link));
    }

    private void Remove(MacLink link, UnpairReason reason)
    {
        lock (gate)
        {
            // A second removal of the same link returns here, so saving and the events happen once
            // per link.
            if (!links.Remove(link))
            {
                return;
            }

            options.PairingStore.SavePairedMacs([.. links.Select(l => l.Mac)]);
        }

        // When called from inside the loop, it sees the cancelled token once control returns to
        // its while test.
        link.Stop.Cancel();
        Log(LinkLogLevel.Information, "Unpaired " + link.Mac.Name + " (" + reason + ").");
        Unpaired?.Invoke(this, new LinkUnpairedEventArgs(link.Mac, reason));
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task RunAsync(MacLink link)
    {
        // Cancelled by Remove, OnPaired or DisposeAsync; each of these ends the loop.
        CancellationToken stop = link.Stop.Token;
        while (!stop.IsCancellationRequested)
        {
            SetStatus(link, LinkClientState.Connecting);
            try
            {
                LinkEndpoint endpoint = link.Mac.Endpoint;
                if (options.Discovery is not null)
                {
                    // The fingerprint is passed as the id sought, so discovery stops at the first
                    // matching answer.
                    IReadOnlyList<DiscoveredMac> found = await options.Discovery.DiscoverAsync(FindTime, link.Mac.Fingerprint, stop);
                    // With nothing found, the stored address is used; the stored address itself is
                    // never updated here.
                    endpoint = found.FirstOrDefault()?.Endpoint ?? endpoint;
                }

                (LinkConnection connection, _, _) = await HandshakeAsync(endpoint, "link", link.Mac.Fingerprint, stop);
                // Stop disposes the connection, which makes the pending receive return null and so
                // ends ReceiveAsync.
                using (connection)
                using (stop.Register(connection.Dispose))
                {
                    // Published so SendClipAsync and UnpairAsync can reach this Mac; the finally
                    // clears it on every exit.
                    link.Connection = connection;
                    Log(LinkLogLevel.Information, "Connected to " + link.Mac.Name + " at " + endpoint + ".");
                    SetStatus(link, LinkClientState.Connected);
                    // Returns when the connection closes or the Mac sends unpair.
                    await ReceiveAsync(link, connection);
                }
            }
            catch (LinkException e) when (e.Code == "unknown-pc")
            {
                // The Mac's error reply with code "unknown-pc" removes it here, since it no longer
                // holds this PC.
                Remove(link, UnpairReason.MacForgotUs);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Logs the link error code when there is one, otherwise the exception type name.
                Log(LinkLogLevel.Warning, "The link to " + link.Mac.Name + " failed: "
                    + (e is LinkException l ? l.Code : e.GetType().Name) + ": " + e.Message);
            }
            finally
            {
                link.Connection = null;
            }

            // A stopped link exits without being marked Disconnected.
            if (stop.IsCancellationRequested)
            {
                return;
            }

            SetStatus(link, LinkClientState.Disconnected);
            using CancellationTokenSource pause = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // Exposed so RetryNow can cut the delay; the using disposes it at the end of each
            // pass.
            link.Pause = pause;
            try
            {
                await Task.Delay(RetryPause, pause.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task ReceiveAsync(MacLink link, LinkConnection connection)
    {
        // A null message means the connection closed.
        while (await connection.ReceiveAsync() is { } message)
        {
            // Unknown message types are ignored.
            switch ((string?)message["type"])
            {
                // A clip that ReadClip rejects is dropped without ending the link.
                case "clip" when LinkProtocol.ReadClip(message) is { } clip:
                    ClipReceived?.Invoke(this, new ClipReceivedEventArgs(clip, link.Mac));
                    break;
                case "unpair":
                    // Remove cancels Stop, so after this return the loop ends instead of retrying.
                    Remove(link, UnpairReason.RejectedByMac);
                    return;
            }
        }

        Log(LinkLogLevel.Information, "The link to " + link.Mac.Name + " closed.");
    }

    /// <summary>Both hellos and the Mac's welcome; on return the Mac has proved its key.</summary>
    private async Task<(LinkConnection, PeerHello, byte[])> HandshakeAsync(
        LinkEndpoint endpoint, string mode, string? macId, CancellationToken cancellationToken)
    {
        // The Mac speaks first: its hello, then this PC's signed hello, then the Mac's signature
        // of this PC's nonce or an error.
        LinkConnection connection = await LinkConnection.ConnectAsync(endpoint, cancellationToken);
        try
        {
            using CancellationTokenRegistration _ = cancellationToken.Register(connection.Dispose);
            PeerHello mac = LinkProtocol.ReadHello(await connection.ReceiveAsync());
            // For "link" the Mac must present the paired fingerprint; a different Mac at the same
            // address is refused.
            if (macId is not null && !mac.Id.Equals(macId, StringComparison.OrdinalIgnoreCase))
            {
                throw new LinkException("bad-handshake", "The Mac at " + endpoint + " is not the paired one.");
            }

            byte[] nonce = LinkProtocol.NewNonce();
            JsonObject hello = LinkProtocol.Hello(options.Identity, options.LocalName, nonce);
            hello["mode"] = mode;
            // The signature covers the Mac's nonce, proving to the Mac that this PC holds its key.
            await connection.SendAsync(LinkProtocol.Signed(hello, options.Identity, mac.Nonce), cancellationToken);
            // Proves the Mac holds the key from its hello; an error reply becomes a LinkException
            // with its code.
            LinkProtocol.CheckSignature(mac.Key, nonce, await connection.ReceiveAsync());
            return (connection, mac, nonce);
        }
        catch
        {
            // The connection is closed on every failure, so the caller never owns a half-open one.
            connection.Dispose();
            // A cancelled token closes the socket and causes a socket error; rethrowing as
            // cancellation lets callers tell a stop from a real failure.
            cancellationToken.ThrowIfCancellationRequested();
            throw;
        }
    }

    private void SetStatus(MacLink link, LinkClientState state)
    {
        // Each change replaces the whole status object; the event is raised from the loop's
        // thread.
        link.Status = new LinkStatus(state, link.Mac.Name);
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Log(LinkLogLevel level, string message) => options.Log?.Write(level, message);

    /// <summary>
    /// Per-Mac state shared between its loop and the client's public members.
    /// </summary>
    private sealed class MacLink(PairedMac mac, CancellationTokenSource stop)
    {
        public PairedMac Mac { get; } = mac;
        public CancellationTokenSource Stop { get; } = stop;
        /// <summary>
        /// Starts as Connecting, since the loop begins by connecting.
        /// </summary>
        public LinkStatus Status { get; set; } = new(LinkClientState.Connecting, mac.Name);
        public LinkConnection? Connection { get; set; }
        public CancellationTokenSource? Pause { get; set; }
        /// <summary>
        /// Holds a finished task until Add assigns the loop, so DisposeAsync can always await it.
        /// </summary>
        public Task Running { get; set; } = Task.CompletedTask;
    }
}
