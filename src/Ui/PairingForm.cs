/*
 * A Windows Forms dialog runs a one-time pairing with a Mac as a small state machine over Step.
 * GoTo sets the visible panels, texts and buttons for each step, and OnPrimary and OnSecondary act
 * according to the current step. While on Choose, BrowseAsync repeats discovery and ShowMacs
 * refills the list. Pair runs BeginAsync, which opens a PairingSession through the LinkClient and
 * shows its code. It then hands the session to WatchAsync, which awaits completion and moves to
 * Success or Failure. The lifetime token, cancelled on close, ends all of this, and the pairing
 * field marks which attempt is current.
 */
using Tailfeather.Link;
using Tailfeather.Link.Discovery;
using Tailfeather.Link.Diagnostics;
using Tailfeather.Link.Pairing;

namespace Tailfeather.Tray.Ui;

/// <summary>
/// One-time pairing with a Mac: choose the Mac, compare the pairing code shown here with
/// the one on the Mac, then choose Pair on both devices.
/// </summary>
/// <remarks>
/// Never reveals what was right or wrong. A mismatch is reported the way every pairing
/// failure is: generically, with nothing that would tell a guesser whether they got close.
/// </remarks>
internal sealed class PairingForm : Form
{
    /// <summary>
    /// Each discovery round listens for 1.5 s and then waits 3 s before the next, so the list
    /// refreshes roughly every 4.5 s.
    /// </summary>
    private static readonly TimeSpan BrowseTime = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan BrowsePause = TimeSpan.FromSeconds(3);

    private readonly LinkClient client;
    private readonly IMacDiscovery discovery;
    private readonly ILinkLog log;
    /// <summary>
    /// Cancelled in OnFormClosing and linked into every connect token, so closing the window stops
    /// browsing and connecting alike; it is disposed only in Dispose.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    private readonly Label titleLabel = new()
    {
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 8),
    };

    private readonly Label bodyLabel = new()
    {
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 12),
    };

    private readonly Panel content = new()
    {
        Dock = DockStyle.Fill,
        Margin = Padding.Empty,
    };

    private readonly Button primaryButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(88, 30),
        Margin = new Padding(8, 0, 0, 0),
    };

    private readonly Button secondaryButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(88, 30),
        Margin = new Padding(8, 0, 0, 0),
    };

    /// <summary>
    /// Holds the list, the searching hint, the address link, the address box and its hint in that
    /// row order; row 0 takes the remaining height.
    /// </summary>
    private readonly TableLayoutPanel choosePanel = new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 5,
        Margin = Padding.Empty,
    };

    private readonly ListView macList = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        HeaderStyle = ColumnHeaderStyle.None,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        BorderStyle = BorderStyle.FixedSingle,
    };

    private readonly Label searchingLabel = new()
    {
        AutoSize = true,
        Text = "Looking for Macs on this network…",
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(0, 6, 0, 0),
    };

    private readonly LinkLabel addressLink = new()
    {
        AutoSize = true,
        Text = "Enter an address instead…",
        Margin = new Padding(0, 10, 0, 0),
    };

    private readonly TextBox addressBox = new()
    {
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        Visible = false,
        Margin = new Padding(0, 6, 0, 0),
    };

    // Shown under the address box in place of a placeholder, which Windows Forms on net48 lacks.
    private readonly Label addressHint = new()
    {
        AutoSize = true,
        Text = "Mac name or address, e.g. 192.168.1.20:52801",
        ForeColor = SystemColors.GrayText,
        Visible = false,
    };

    /// <summary>
    /// Shown for every step except Choose; GoTo toggles the code label and the progress bar inside
    /// it.
    /// </summary>
    private readonly TableLayoutPanel codePanel = new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 2,
        Margin = Padding.Empty,
    };

    private readonly Label codeLabel = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        AutoSize = false,
    };

    private readonly ProgressBar progress = new()
    {
        Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = 30,
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        Height = 6,
        Visible = false,
        Margin = new Padding(0, 8, 0, 8),
    };

    /// <summary>
    /// The current screen, written only by GoTo; OnPrimary, UpdateButtons and BrowseAsync all
    /// branch on it.
    /// </summary>
    private Step step;
    /// <summary>
    /// The session of the attempt on screen. WatchAsync compares its own session against this to
    /// tell whether a completion is still current, and Try Again clears it so a late result from
    /// the failed attempt is ignored.
    /// </summary>
    private PairingSession? pairing;
    /// <summary>
    /// Token source for the connect in progress, linked to lifetime so either Cancel during
    /// Connecting or closing the window stops BeginPairingAsync; each attempt disposes the previous
    /// one before replacing it.
    /// </summary>
    private CancellationTokenSource? connecting;
    /// <summary>
    /// Keeps a single browse loop running, since both OnShown and every return to Choose start one.
    /// </summary>
    private bool browsing;

    public PairingForm(LinkClient client, IMacDiscovery discovery, ILinkLog log, Icon icon)
    {
        this.client = client;
        this.discovery = discovery;
        this.log = log;

        Text = "Pair with Mac";
        // The form works on its own clone of the icon, which Dispose releases without touching the
        // caller's instance.
        Icon = (Icon)icon.Clone();
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 380);
        BackColor = SystemColors.Window;

        titleLabel.Font = new Font("Segoe UI Semibold", 13f, FontStyle.Regular, GraphicsUnit.Point);
        codeLabel.Font = new Font("Segoe UI Semibold", 30f, FontStyle.Regular, GraphicsUnit.Point);
        // A zero height with a 432 px width makes the auto-sized body label wrap instead of
        // widening: 480 client width minus 24 + 24 padding leaves 432.
        bodyLabel.MaximumSize = new Size(432, 0);

        macList.Columns.Add("Mac", 300);
        macList.Columns.Add("Status", 120);
        // Selecting re-evaluates whether Pair is enabled, double-clicking acts like Pair, and
        // resizing refits the two columns.
        macList.SelectedIndexChanged += (_, _) => UpdateButtons();
        macList.DoubleClick += (_, _) => OnPrimary();
        macList.Resize += (_, _) => SizeColumns();

        // Nothing hides the address box again, so once it is shown, non-blank text in it takes
        // precedence over the list selection in both BeginAsync and UpdateButtons.
        addressLink.LinkClicked += (_, _) =>
        {
            addressBox.Visible = true;
            addressHint.Visible = true;
            addressLink.Visible = false;
            addressBox.Focus();
        };
        addressBox.TextChanged += (_, _) => UpdateButtons();

        choosePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        choosePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        choosePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        choosePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        macList.Margin = Padding.Empty;
        choosePanel.Controls.Add(macList, 0, 0);
        choosePanel.Controls.Add(searchingLabel, 0, 1);
        choosePanel.Controls.Add(addressLink, 0, 2);
        choosePanel.Controls.Add(addressBox, 0, 3);
        choosePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        choosePanel.Controls.Add(addressHint, 0, 4);

        codePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        codePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        codePanel.Controls.Add(codeLabel, 0, 0);
        codePanel.Controls.Add(progress, 0, 1);

        // Both panels fill the same area, and GoTo makes exactly one of them visible.
        content.Controls.Add(choosePanel);
        content.Controls.Add(codePanel);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(24, 20, 24, 12),
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(titleLabel, 0, 0);
        layout.Controls.Add(bodyLabel, 0, 1);
        layout.Controls.Add(content, 0, 2);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            WrapContents = false,
            BackColor = SystemColors.Control,
            Padding = new Padding(16, 12, 16, 12),
        };
        // With right-to-left flow the first control added sits rightmost, so Pair ends up to the
        // left of Cancel.
        buttons.Controls.Add(secondaryButton);
        buttons.Controls.Add(primaryButton);

        Controls.Add(layout);
        Controls.Add(buttons);
        // Enter triggers the primary action and Esc the secondary one, which cancels a connect
        // during Connecting and otherwise closes the window.
        AcceptButton = primaryButton;
        CancelButton = secondaryButton;

        primaryButton.Click += (_, _) => OnPrimary();
        secondaryButton.Click += (_, _) => OnSecondary();

        // The handle does not exist yet here, so GoTo skips browsing, and OnShown starts the first
        // loop instead.
        GoTo(Step.Choose);
    }

    /// <summary>Raised when pairing completes. The handler announces the paired Mac.</summary>
    public event EventHandler<PairedMac>? Paired;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Activate();
        // The browse task is not awaited; it runs on the UI thread's await continuations while the
        // dialog stays responsive.
        _ = BrowseAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling lifetime ends the browse loop and, through the linked source, any connect;
        // the connect source is also cancelled directly.
        lifetime.Cancel();
        connecting?.Cancel();
        var session = pairing;
        // Only a session whose Completion is present and still pending is cancelled, so a finished
        // pairing is left alone.
        if (session is not null && session.Completion is { IsCompleted: false })
        {
            // Closing the window is Cancel. Best-effort: the Mac notices on its own if this
            // does not arrive, but there is no reason to make it wait.
            _ = session.CancelAsync();
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // `lifetime` is disposed only here, after OnFormClosing has used it. WinForms
            // closes the window by posting WM_CLOSE and returning immediately, so a dialog
            // shown with ShowDialog would otherwise complete - and dispose - before the
            // close is actually processed, and the cancellation it requests would run on
            // an object that is already gone.
            lifetime.Dispose();
            // The two fonts were created in the constructor and the icon is the form's clone, so
            // the form owns all three.
            connecting?.Dispose();
            titleLabel.Font.Dispose();
            codeLabel.Font.Dispose();
            Icon?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets step first so that UpdateButtons, called inside, sees the new step. Connecting and
    /// Waiting hide Pair and show the marquee, Success hides the secondary button, and title and
    /// body are used only by the steps that pass them.
    /// </summary>
    private void GoTo(Step next, string? title = null, string? body = null)
    {
        step = next;

        choosePanel.Visible = next == Step.Choose;
        codePanel.Visible = next != Step.Choose;
        codeLabel.Visible = next is Step.Code or Step.Waiting;
        progress.Visible = next is Step.Connecting or Step.Waiting;
        primaryButton.Visible = next is not (Step.Connecting or Step.Waiting);
        secondaryButton.Visible = next != Step.Success;

        switch (next)
        {
            case Step.Choose:
                titleLabel.Text = "Pair with a Mac";
                bodyLabel.Text =
                    "On your Mac, open Tailfeather and choose … → Pair with a PC…, then choose the Mac here.";
                primaryButton.Text = "Pair";
                secondaryButton.Text = "Cancel";
                UpdateButtons();
                // Returning to Choose, after Try Again or a cancelled connect, restarts browsing
                // once the window handle exists.
                if (IsHandleCreated)
                {
                    _ = BrowseAsync();
                }

                break;

            case Step.Connecting:
                titleLabel.Text = title;
                bodyLabel.Text = "Connecting…";
                secondaryButton.Text = "Cancel";
                break;

            // Pair is enabled explicitly here and in Success and Failure, because UpdateButtons
            // manages it only in Choose and may have left it disabled.
            case Step.Code:
                titleLabel.Text = "Pair with " + pairing!.MacName;
                codeLabel.Text = pairing.FormattedCode;
                bodyLabel.Text = "Check that your Mac shows the same code, then choose Pair on both.";
                primaryButton.Text = "Pair";
                primaryButton.Enabled = true;
                secondaryButton.Text = "Cancel";
                break;

            // The title is not set here, so it keeps the Mac name from the Code step.
            case Step.Waiting:
                bodyLabel.Text = $"Waiting for {pairing!.MacName}… Choose Pair on your Mac too.";
                secondaryButton.Text = "Cancel";
                break;

            case Step.Success:
                titleLabel.Text = title;
                bodyLabel.Text = body;
                primaryButton.Text = "Done";
                primaryButton.Enabled = true;
                break;

            case Step.Failure:
                titleLabel.Text = title;
                bodyLabel.Text = body;
                primaryButton.Text = "Try Again";
                primaryButton.Enabled = true;
                secondaryButton.Text = "Close";
                break;
        }

        // AcceptButton is reassigned only when Pair is visible; in Connecting and Waiting
        // OnPrimary ignores the steps anyway.
        if (primaryButton.Visible)
        {
            AcceptButton = primaryButton;
        }
    }

    private void OnPrimary()
    {
        switch (step)
        {
            case Step.Choose:
                // The Enabled check matters because a double-click on the list reaches OnPrimary
                // without going through the button.
                if (primaryButton.Enabled)
                {
                    _ = BeginAsync();
                }

                break;

            case Step.Code:
                pairing!.Confirm();
                GoTo(Step.Waiting);
                break;

            case Step.Success:
                Close();
                break;

            case Step.Failure:
                // Clearing pairing makes WatchAsync treat any later result of the failed session
                // as stale.
                pairing = null;
                GoTo(Step.Choose);
                break;

            case Step.Connecting:
            case Step.Waiting:
                break;
        }
    }

    private void OnSecondary()
    {
        // Cancel during Connecting only aborts the connect, and BeginAsync then returns to Choose.
        // In every other step, including Code and Waiting, it closes the window, and OnFormClosing
        // cancels an open session.
        if (step == Step.Connecting)
        {
            connecting?.Cancel();
        }
        else
        {
            Close();
        }
    }

    private async Task BeginAsync()
    {
        LinkEndpoint endpoint;
        string name;

        // A visible, non-blank address wins over the list. If it does not parse, nothing happens,
        // which matches UpdateButtons keeping Pair disabled; the host then stands in as the
        // display name.
        if (addressBox.Visible && addressBox.Text.Trim().Length > 0)
        {
            if (!LinkEndpoint.TryParse(addressBox.Text, out endpoint))
            {
                return;
            }

            name = endpoint.Host;
        }
        else if (macList.SelectedItems.Count == 1
                 && macList.SelectedItems[0].Tag is DiscoveredMac mac)
        {
            endpoint = mac.Endpoint;
            name = mac.Name;
        }
        else
        {
            return;
        }

        connecting?.Dispose();
        // Linked to lifetime, so the connect ends when either this attempt is cancelled or the
        // window closes.
        connecting = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);

        GoTo(Step.Connecting, "Pair with " + name);

        PairingSession session;
        try
        {
            session = await client.BeginPairingAsync(endpoint, connecting.Token);
            // pairing is assigned only once the session exists, so during Connecting it still
            // holds null or the previous value.
            pairing = session;
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect returns to the list unless the window is closing, in which case
            // nothing more is shown.
            if (!lifetime.IsCancellationRequested)
            {
                GoTo(Step.Choose);
            }

            return;
        }
        catch (LinkException error)
        {
            if (!lifetime.IsCancellationRequested)
            {
                ShowFailure(error, endpoint);
            }

            return;
        }

        // The window was closed while hello was still in flight: cancel on the wire rather
        // than leave the Mac's single pairing slot occupied until it times out. The result
        // does not matter - the dialog is gone.
        if (lifetime.IsCancellationRequested)
        {
            await session.CancelAsync();
            return;
        }

        // The code is shown before watching starts. WatchAsync is not awaited, so this method
        // finishes while the person compares codes.
        GoTo(Step.Code);
        _ = WatchAsync(session, endpoint);
    }

    private async Task WatchAsync(PairingSession session, LinkEndpoint endpoint)
    {
        try
        {
            // Completion covers the whole remaining exchange, including both sides choosing Pair,
            // and it either yields the paired Mac or throws.
            var paired = await session.Completion;
            if (IsDisposed || pairing != session)
            {
                // This window is gone or has moved on from this attempt; leave the screen
                // as it is.
                return;
            }

            GoTo(
                Step.Success,
                "Paired with " + paired.Name,
                "What you copy on this PC can now be pasted on your Mac.");
            // Subscribers are notified only after the Success screen is in place.
            Paired?.Invoke(this, paired);
        }
        catch (LinkException error)
        {
            // A failure is shown only if this session is still the current one and the window is
            // not closing.
            if (!IsDisposed && pairing == session && !lifetime.IsCancellationRequested)
            {
                ShowFailure(error, endpoint);
            }
        }
    }

    /// <summary>
    /// Turns a pairing failure into a sentence. The diagnostic code goes to the log; this is
    /// what the person is shown, and none of it distinguishes an almost-right code.
    /// </summary>
    private void ShowFailure(LinkException error, LinkEndpoint endpoint)
    {
        // The diagnostic code and message go only to the log at Warning level; the person sees
        // just the sentence chosen below.
        log.Write(LinkLogLevel.Warning, $"Pairing failed ({error.Code}): {error.Message}");

        // Each known code maps to a fixed sentence, and "cancelled" also distinguishes whether the
        // Mac cancelled. Any other code falls back to the generic lost-connection text, and only
        // connection-failed mentions the endpoint.
        var message = error.Code switch
        {
            "pairing-closed" => "On your Mac, open Tailfeather and choose … → Pair with a PC…, then try again.",
            "busy" => "Your Mac is pairing with another PC right now. Try again in a moment.",
            "cancelled" => error.FromPeer
                ? "Pairing was cancelled on your Mac."
                : "Pairing was cancelled.",
            "timeout" => "Pairing took too long. Try again, and choose Pair on both devices within two minutes.",
            "bad-handshake" =>
                "Your Mac’s answer could not be verified, so this PC did not pair. Try again.",
            "unsupported-version" =>
                "Your Mac runs a version of Tailfeather this PC does not understand. Update Tailfeather on both, then try again.",
            "connection-failed" =>
                $"Couldn’t reach {endpoint}. Check that the Mac is on this network and Tailfeather is running on it.",
            _ => "The connection to your Mac was lost. Try again.",
        };

        // Failure offers Try Again, which returns to Choose, and Close.
        GoTo(Step.Failure, "Couldn’t pair", message);
    }

    private async Task BrowseAsync()
    {
        // A second call returns at once while a loop is alive. If the loop is in its pause when
        // the screen leaves Choose and comes back, that same loop simply continues.
        if (browsing)
        {
            return;
        }

        browsing = true;
        try
        {
            // Each round discovers for BrowseTime, refreshes the list, then pauses. Leaving Choose
            // ends the loop at the next check.
            while (!lifetime.IsCancellationRequested && step == Step.Choose)
            {
                IReadOnlyList<DiscoveredMac> macs;
                try
                {
                    macs = await discovery.DiscoverAsync(BrowseTime, null, lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    // The window closed mid-search.
                    return;
                }

                // The await may resume after the form was disposed or moved to another step;
                // returning keeps the list from being rewritten then.
                if (IsDisposed || step != Step.Choose)
                {
                    return;
                }

                ShowMacs(macs);
                try
                {
                    await Task.Delay(BrowsePause, lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        finally
        {
            // Reset on every exit path, so a later return to Choose can start a fresh loop.
            browsing = false;
        }
    }

    private void ShowMacs(IReadOnlyList<DiscoveredMac> macs)
    {
        // The selection is remembered by name because the list is rebuilt from new DiscoveredMac
        // objects every round.
        var selectedName = macList.SelectedItems.Count == 1
            ? (macList.SelectedItems[0].Tag as DiscoveredMac)?.Name
            : null;
        // Fingerprints of already paired Macs, compared case-insensitively against each discovered
        // Mac's Id.
        var paired = client.PairedMacs.Select(m => m.Fingerprint).ToHashSet(StringComparer.OrdinalIgnoreCase);

        macList.BeginUpdate();
        macList.Items.Clear();

        // Only Macs speaking version 1 are listed. Ordering descending by PairingOpen puts open
        // Macs first (true sorts after false), then names in culture-aware, case-insensitive
        // order.
        foreach (var mac in macs.Where(m => m.SpeaksVersion1)
                     .OrderByDescending(m => m.PairingOpen)
                     .ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ListViewItem(mac.Name)
            {
                Tag = mac,
            };
            // A Mac without an Id can never show as Paired.
            var alreadyPaired = mac.Id is not null && paired.Contains(mac.Id);
            item.SubItems.Add(alreadyPaired
                ? mac.PairingOpen ? "Paired · Ready to pair" : "Paired"
                : mac.PairingOpen ? "Ready to pair" : "Pairing not open");

            if (!mac.PairingOpen)
            {
                item.ForeColor = SystemColors.GrayText;
            }

            macList.Items.Add(item);

            // The previous choice is reselected by name. With nothing selected and exactly one
            // discovered Mac open for pairing, that Mac is preselected; for example, two Macs with
            // one open selects the open one.
            if (mac.Name == selectedName ||
                (selectedName is null && macs.Count(m => m.PairingOpen) == 1 && mac.PairingOpen))
            {
                item.Selected = true;
            }
        }

        macList.EndUpdate();

        searchingLabel.Text = macList.Items.Count == 0
            ? "Looking for Macs on this network…"
            : "Macs marked Ready to pair have the Pair with a PC screen open.";

        // Clearing the items also drops the selection, so the Pair button state is recomputed
        // afterwards.
        SizeColumns();
        UpdateButtons();
    }

    /// <summary>
    /// The status column gets a fixed 160 logical units and the name column the rest, minus 2, with
    /// at least 100. For a 432 px list at 96 DPI this gives 160 and 270.
    /// </summary>
    private void SizeColumns()
    {
        if (macList.Columns.Count < 2)
        {
            return;
        }

        var statusWidth = LogicalToDeviceUnits(160);
        macList.Columns[1].Width = statusWidth;
        macList.Columns[0].Width = Math.Max(
            LogicalToDeviceUnits(100),
            macList.ClientSize.Width - statusWidth - 2);
    }

    // Mono's Windows Forms has no LogicalToDeviceUnits; the form's own DPI scale does the same.
    private new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * CurrentAutoScaleDimensions.Width / 96f);

    private void UpdateButtons()
    {
        if (step != Step.Choose)
        {
            return;
        }

        primaryButton.Enabled = addressBox.Visible && addressBox.Text.Trim().Length > 0
            ? LinkEndpoint.TryParse(addressBox.Text, out _)
            : macList.SelectedItems.Count == 1;
    }

    /// <summary>
    /// Screens in the order a successful pairing visits them; Failure leads back to Choose through
    /// Try Again.
    /// </summary>
    private enum Step
    {
        Choose,
        Connecting,
        Code,
        Waiting,
        Success,
        Failure,
    }
}
