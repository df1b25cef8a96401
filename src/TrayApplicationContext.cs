/*
 * Runs the tray side of a clipboard link with paired Macs. It builds the notify icon and menu,
 * opens or creates this PC's identity key, and, only if that succeeds, starts a LinkClient. Local
 * clipboard changes go from ClipboardMonitor to SendClipboard, which reads on the calling thread
 * and then converts and sends on the thread pool. Incoming clips go the other way: they are
 * prepared on the pool and written back on the UI thread. Client status and unpair events are
 * posted to the UI thread through a captured SynchronizationContext. Two sequence counters drop
 * work made stale by a newer clip, and the quitting flag stops UI updates once shutdown starts.
 */
using System.Drawing;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Tailfeather.Link;
using Tailfeather.Link.Clipboard;
using Tailfeather.Link.Diagnostics;
using Tailfeather.Link.Discovery;
using Tailfeather.Link.Identity;
using Tailfeather.Link.Pairing;
using Tailfeather.Tray.Clipboard;
using Tailfeather.Tray.Identity;
using Tailfeather.Tray.Ui;

namespace Tailfeather.Tray;

internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Tooltip length cap; a longer text is cut to 126 characters plus an ellipsis, so a
    /// 140-character summary becomes exactly 127.
    /// </summary>
    private const int TooltipLimit = 127;

    private readonly FileLog log;
    private readonly JsonSettingsStore settings;
    private readonly TrayIcons icons;
    private readonly MdnsDiscovery discovery;
    /// <summary>
    /// Stays null when the identity key could not be opened or created; every use below checks for
    /// null or is reachable only with a client.
    /// </summary>
    private readonly LinkClient? client;
    private readonly ClipboardMonitor monitor;

    private readonly NotifyIcon notifyIcon;
    private readonly ContextMenuStrip menu;
    private readonly ToolStripMenuItem pairItem;
    private readonly ToolStripMenuItem startItem;
    private readonly ToolStripMenuItem logItem;
    private readonly ToolStripMenuItem quitItem;

    /// <summary>
    /// Used to post client events onto this thread; it falls back to a new WinForms context when
    /// none is installed yet.
    /// </summary>
    private readonly SynchronizationContext ui;
    private PairingForm? pairingForm;
    /// <summary>
    /// Incremented once per local clipboard change; a background send compares against it to
    /// abandon work that a newer change has replaced.
    /// </summary>
    private long clipboardSequence;
    /// <summary>
    /// Incremented once per incoming clip, so only the latest arrival is written even if
    /// preparation finishes out of order.
    /// </summary>
    private long receivedSequence;
    /// <summary>
    /// Set once by QuitAsync; ShowStatus, WriteReceivedClip and OnUnpaired check it so nothing
    /// touches the icon or clipboard during shutdown.
    /// </summary>
    private bool quitting;

    public TrayApplicationContext(FileLog log)
    {
        menu = new ContextMenuStrip
        {
            RenderMode = ToolStripRenderMode.System,
            ShowImageMargin = false,
            ShowCheckMargin = true,
        };
        pairItem = new ToolStripMenuItem("Pair with a Mac…");
        startItem = new ToolStripMenuItem("Start with Windows") { CheckOnClick = true };
        logItem = new ToolStripMenuItem("Open Log Folder");
        quitItem = new ToolStripMenuItem("Quit");
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        this.log = log;
        log.Write(LinkLogLevel.Information,
            "Tailfeather " + System.Windows.Forms.Application.ProductVersion + " started.");
        settings = new JsonSettingsStore(AppPaths.SettingsFile);
        icons = new TrayIcons();
        discovery = new MdnsDiscovery(log);

        // A key failure is only logged, which leaves client null; the constructor later shows an
        // error balloon instead of starting.
        ILinkIdentity? identity = null;
        try
        {
            identity = new CngLinkIdentityStore("Tailfeather Link Identity").GetOrCreate();
            log.Write(LinkLogLevel.Information, "Identity " + identity.Fingerprint + ".");
        }
        catch (Exception exception) when (
            exception is System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            log.Write(LinkLogLevel.Error, "The identity key could not be opened or created: " + exception.Message);
        }

        if (identity is not null)
        {
            client = new LinkClient(new LinkClientOptions
            {
                Identity = identity,
                PairingStore = settings,
                LocalName = AppPaths.ComputerName,
                Discovery = discovery,
                Log = log,
            });
            // Status and unpair handlers touch the icon and menu, so they are posted to the UI
            // thread; ClipReceived is not posted, because OnClipReceived hands its work to the
            // pool and posts the write itself.
            client.StatusChanged += (_, _) => ui.Post(_ => ShowStatus(), null);
            client.Unpaired += (_, e) => ui.Post(_ => OnUnpaired(e), null);
            client.ClipReceived += (_, e) => OnClipReceived(e.Content, e.Mac.Name);
        }

        // Fills the menu once before its first opening; Opening rebuilds it each time afterwards.
        RefreshMenu();

        menu.Opening += (_, _) => RefreshMenu();
        pairItem.Click += (_, _) => OpenPairing();
        // Also fires when RefreshMenu sets Checked from the registry; SetStartWithWindows then
        // sees no difference and writes nothing.
        startItem.CheckedChanged += (_, _) => SetStartWithWindows(startItem.Checked);
        logItem.Click += (_, _) => AppPaths.OpenLogFolder();
        quitItem.Click += async (_, _) => await QuitAsync();

        notifyIcon = new NotifyIcon
        {
            Icon = icons.Disconnected,
            ContextMenuStrip = menu,
            Text = "Tailfeather",
            Visible = true,
        };
        notifyIcon.DoubleClick += (_, _) =>
        {
            // False when client is null, so a double-click opens pairing only with a working
            // client and no paired Macs.
            if (client is { PairedMacs.Count: 0 })
            {
                OpenPairing();
            }
        };

        monitor = new ClipboardMonitor();
        monitor.Changed += (_, _) => SendClipboard();
        // A refused listener is only logged; incoming clips are still written.
        if (!monitor.Start())
        {
            log.Write(LinkLogLevel.Error,
                "Windows refused the clipboard listener; nothing copied here reaches a Mac.");
        }

        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        try
        {
            // Failing to update the startup entry is a warning only and does not stop startup.
            StartupRegistration.RefreshPath();
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            log.Write(LinkLogLevel.Warning, "Could not update the startup entry: " + exception.Message);
        }

        // Without a client the tray stays up with a "Not working" tooltip and menu, and the client
        // is never started.
        if (client is null)
        {
            ShowError("Tailfeather could not create this PC’s identity key. See the log for details.");
            return;
        }

        ShowStatus();
        client.Start();
        if (client.PairedMacs.Count == 0)
        {
            notifyIcon.ShowBalloonTip(8000, "Tailfeather",
                "Pair this PC with your Mac to paste what you copy here on the Mac. Double-click the Tailfeather icon to start.",
                ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// The network and power events are static, so their handlers must be removed here or they keep
    /// firing into a disposed object; the client itself is disposed in QuitAsync.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            monitor.Dispose();
            notifyIcon.Dispose();
            menu.Dispose();
            pairingForm?.Dispose();
            icons.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Address changes may arrive on a worker thread, so this handler only logs and asks the client
    /// to retry.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        log.Write(LinkLogLevel.Information, "The network changed.");
        client?.RetryNow();
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            log.Write(LinkLogLevel.Information, "The PC resumed.");
            client?.RetryNow();
        }
    }

    private void SendClipboard()
    {
        // With no paired Mac the clipboard is not even read.
        if (client is null or { PairedMacs.Count: 0 })
        {
            return;
        }

        // Read synchronously with the monitor's window handle; null means another app held the
        // clipboard lock.
        ClipboardData? data = ClipboardReader.Read(monitor.Handle);
        if (data is null)
        {
            log.Write(LinkLogLevel.Warning, "The clipboard stayed locked by another app; skipped this change.");
            return;
        }

        if (data.Excluded)
        {
            log.Write(LinkLogLevel.Information, "Skipped clipboard content marked as private.");
            return;
        }

        // Taken before queueing, so the timestamp marks the change rather than the end of image
        // conversion.
        DateTimeOffset copiedAt = DateTimeOffset.UtcNow;
        // Two quick copies give sequences 5 and 6; after converting, the task for 5 sees 6 and
        // returns without sending.
        long sequence = Interlocked.Increment(ref clipboardSequence);
        _ = Task.Run(async () =>
        {
            // Any exception is logged here because the task is fire-and-forget and would otherwise
            // go unobserved.
            try
            {
                // PNG conversion runs on the pool to keep the UI thread free; a null result
                // alongside a DIB means conversion failed.
                byte[]? png = ClipboardReader.ConvertImage(data);
                if (data.Dib is not null && png is null)
                {
                    log.Write(LinkLogLevel.Warning, "An image on the clipboard could not be converted to PNG.");
                }

                // The staleness check comes after the slow conversion and before sending.
                if (Interlocked.Read(ref clipboardSequence) != sequence)
                {
                    return;
                }

                // A null content means nothing is sendable, and the change is dropped without a
                // log entry.
                ClipContent? content = ClipContent.Create(data.Text, png, copiedAt);
                if (content is null)
                {
                    return;
                }

                SendResult result = await client.SendClipAsync(content, cancellationToken: default);
                // Only TooLarge is shown to the user; the balloon is posted because this runs on a
                // pool thread.
                if (result.Outcome == ClipSendOutcome.TooLarge)
                {
                    ui.Post(_ => notifyIcon.ShowBalloonTip(5000, "Tailfeather",
                        "What you copied is too large to send to your Mac.", ToolTipIcon.Warning), null);
                }
            }
            catch (Exception exception)
            {
                log.Write(LinkLogLevel.Error, "Sending the clipboard failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        });
    }

    private void OnClipReceived(ClipContent clip, string macName)
    {
        // Numbered on the raising thread before the handoff, so arrival order decides which clip
        // wins.
        long sequence = Interlocked.Increment(ref receivedSequence);
        _ = Task.Run(() =>
        {
            ClipboardPayload payload;
            try
            {
                // Preparation runs on the pool; a failure drops this clip after logging.
                payload = ClipboardWriter.Prepare(clip);
            }
            catch (Exception exception)
            {
                log.Write(LinkLogLevel.Error, $"Converting a clip from {macName} failed: {exception.GetType().Name}: {exception.Message}");
                return;
            }

            if (clip.Png is not null && payload.DibV5 is null)
            {
                // The image goes on the clipboard as PNG alone.
                log.Write(LinkLogLevel.Warning,
                    $"An image of {clip.Png.Length} bytes from {macName} could not be converted to a DIB; it goes on the clipboard as PNG only.");
            }

            // The write goes back to the UI thread, where the monitor's window handle is used to
            // own the clipboard.
            ui.Post(_ => WriteReceivedClip(payload, sequence, macName), null);
        });
    }

    private void WriteReceivedClip(ClipboardPayload payload, long sequence, string macName)
    {
        // Skips a clip once a newer one has arrived, or once quitting has begun.
        if (quitting || Interlocked.Read(ref receivedSequence) != sequence)
        {
            return;
        }

        // Only Locked and Failed are logged; any other outcome falls through silently.
        switch (ClipboardWriter.Write(monitor.Handle, payload))
        {
            case ClipboardWriteOutcome.Locked:
                log.Write(LinkLogLevel.Warning,
                    "The clipboard stayed locked by another app; a clip from " + macName + " was not written.");
                break;
            case ClipboardWriteOutcome.Failed:
                log.Write(LinkLogLevel.Warning,
                    "Windows refused a clip from " + macName + ", or part of it; the clipboard holds what it took.");
                break;
        }
    }

    /// <summary>
    /// The icon shows connected if at least one link is connected. The menu is rebuilt only while
    /// open, since Opening rebuilds it otherwise.
    /// </summary>
    private void ShowStatus()
    {
        if (quitting || client is null)
        {
            return;
        }

        IReadOnlyList<LinkStatus> statuses = client.Statuses;
        notifyIcon.Icon = statuses.Any(s => s.State == LinkClientState.Connected) ? icons.Connected : icons.Disconnected;
        string text = "Tailfeather – " + LinkStatus.Summarize(statuses);
        notifyIcon.Text = text.Length > TooltipLimit ? text[..126] + "…" : text;
        if (menu.Visible)
        {
            RefreshMenu();
        }
    }

    private void ShowError(string message)
    {
        notifyIcon.Text = "Tailfeather – Not working";
        notifyIcon.ShowBalloonTip(10000, "Tailfeather", message, ToolTipIcon.Error);
    }

    /// <summary>
    /// The four long-lived items, reused across rebuilds and never disposed by RefreshMenu.
    /// </summary>
    private ToolStripItem[] FixedItems => [pairItem, startItem, logItem, quitItem];

    /// <summary>
    /// Rebuilds the whole menu: one disabled status line per link, Pair, one Unpair item per paired
    /// Mac, then the fixed items between separators.
    /// </summary>
    private void RefreshMenu()
    {
        List<ToolStripItem> items = [];

        if (client is null)
        {
            items.Add(StatusLine("Not working"));
        }
        else
        {
            IReadOnlyList<LinkStatus> statuses = client.Statuses;
            if (statuses is { Count: > 0 })
            {
                items.AddRange(statuses.Select(s => StatusLine(s.Describe())));
            }
            else
            {
                // An empty status list is shown as the Starting state.
                items.Add(StatusLine(new LinkStatus(LinkClientState.Starting).Describe()));
            }
        }

        items.Add(new ToolStripSeparator());
        pairItem.Enabled = client is not null;
        items.Add(pairItem);

        // A null client gives an empty sequence, so no Unpair items appear.
        foreach (PairedMac mac in client?.PairedMacs ?? [])
        {
            ToolStripMenuItem item = new("Unpair " + MenuText(mac.Name));
            item.Click += (_, _) => ConfirmUnpair(mac);
            items.Add(item);
        }

        items.Add(new ToolStripSeparator());
        items.Add(startItem);
        items.Add(logItem);
        items.Add(new ToolStripSeparator());
        items.Add(quitItem);

        ToolStripItem[] fixedItems = FixedItems;
        // Status lines, separators and Unpair items are collected before Clear and disposed after
        // the swap; fixed items are excluded because they are added back.
        List<ToolStripItem> removed = [.. menu.Items.Cast<ToolStripItem>().Where(i => !fixedItems.Contains(i))];
        menu.SuspendLayout();
        menu.Items.Clear();
        menu.Items.AddRange(items.ToArray());
        menu.ResumeLayout();

        foreach (ToolStripItem item in removed)
        {
            item.Dispose();
        }

        try
        {
            // Setting Checked raises CheckedChanged, which is a no-op when the registry already
            // matches.
            startItem.Checked = StartupRegistration.IsEnabled;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // If the startup setting cannot be read, the item is disabled rather than shown
            // wrongly.
            startItem.Enabled = false;
        }
    }

    private static ToolStripMenuItem StatusLine(string text)
    {
        return new ToolStripMenuItem(MenuText(text)) { Enabled = false };
    }

    /// <summary>
    /// Doubles ampersands so names are not read as mnemonics; "A &amp; B" is displayed as typed.
    /// </summary>
    private static string MenuText(string text) => text.Replace("&", "&&");

    private void ConfirmUnpair(PairedMac mac)
    {
        // Button2 makes Cancel the default, so pressing Enter does not unpair.
        DialogResult result = MessageBox.Show(
            $"Unpair {mac.Name}? This PC stops sending its clipboard to it, and {mac.Name} forgets this PC.",
            "Tailfeather", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (result == DialogResult.OK)
        {
            // Fire-and-forget; UnpairAsync catches and logs its own failures.
            _ = UnpairAsync(mac);
        }
    }

    private async Task UnpairAsync(PairedMac mac)
    {
        try
        {
            // Only reachable from Unpair items, which RefreshMenu adds only when client is
            // non-null.
            await client!.UnpairAsync(mac);
        }
        catch (Exception exception)
        {
            log.Write(LinkLogLevel.Error, "Unpairing " + mac.Name + " failed: " + exception.Message);
        }
    }

    private void OpenPairing()
    {
        if (client is null)
        {
            return;
        }

        // Keeps a single pairing window; a second request brings the open one forward.
        if (pairingForm is { IsDisposed: false })
        {
            pairingForm.Activate();
            return;
        }

        pairingForm = new PairingForm(client, discovery, log, icons.Application);
        pairingForm.Paired += (_, mac) => notifyIcon.ShowBalloonTip(5000,
            "Paired with " + mac.Name,
            "What you copy on this PC can now be pasted on " + mac.Name + ".", ToolTipIcon.Info);
        // Clearing the field on close lets the next request create a fresh form.
        pairingForm.FormClosed += (_, _) => pairingForm = null;
        pairingForm.Show();
    }

    private void OnUnpaired(LinkUnpairedEventArgs e)
    {
        // Only unpairs initiated by the Mac are announced.
        if (!quitting && e.Reason is UnpairReason.RejectedByMac or UnpairReason.MacForgotUs)
        {
            // The advice matches the double-click rule: double-click opens pairing only when no
            // Mac remains paired.
            string advice = client?.PairedMacs is { Count: 0 }
                ? "Double-click the Tailfeather icon to pair again."
                : "To pair again, choose Pair with a Mac… in the Tailfeather menu.";
            notifyIcon.ShowBalloonTip(8000, "Tailfeather",
                e.Mac.Name + " no longer knows this PC. " + advice, ToolTipIcon.Warning);
        }
    }

    private void SetStartWithWindows(bool enabled)
    {
        try
        {
            // Comparing first avoids a registry write when the state already matches, which is the
            // case when RefreshMenu set Checked.
            if (StartupRegistration.IsEnabled != enabled)
            {
                StartupRegistration.SetEnabled(enabled);
                log.Write(LinkLogLevel.Information, "Start with Windows " + (enabled ? "on" : "off") + ".");
            }
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            log.Write(LinkLogLevel.Error, "Could not change Start with Windows: " + exception.Message);
        }
    }

    private async Task QuitAsync()
    {
        // Guards against a second Quit click while the first is still awaiting disposal.
        if (quitting)
        {
            return;
        }

        quitting = true;
        log.Write(LinkLogLevel.Information, "Quitting.");
        // Hidden first so the icon disappears at once, even if closing the connection is slow.
        notifyIcon.Visible = false;
        pairingForm?.Close();
        if (client is not null)
        {
            try
            {
                // WaitAsync limits the wait to five seconds and throws TimeoutException after
                // that; the disposal itself is not cancelled.
                await client.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (Exception exception) when (
                exception is TimeoutException or LinkException)
            {
                log.Write(LinkLogLevel.Warning, "Closing the connection did not finish: " + exception.Message);
            }
        }

        // Ends the message loop whether or not the client finished closing.
        ExitThread();
    }
}
