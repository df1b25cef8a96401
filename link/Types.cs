using Tailfeather.Link.Clipboard;
using Tailfeather.Link.Pairing;

namespace Tailfeather.Link
{
    /// <summary>A Mac's address as typed or found: "host" or "host:port".</summary>
    public sealed record LinkEndpoint(string Host, int Port)
    {
        public const int DefaultPort = 52801;

        public static bool TryParse(string? text, out LinkEndpoint endpoint)
        {
            endpoint = null!;
            string[] parts = (text ?? "").Trim().Split(':');
            int port = DefaultPort;
            if (parts.Length > 2 || parts[0].Length == 0 || parts[0].Any(char.IsWhiteSpace)
                || (parts.Length == 2 && (!int.TryParse(parts[1], out port) || port is < 1 or > 65535)))
            {
                return false;
            }

            endpoint = new LinkEndpoint(parts[0], port);
            return true;
        }

        public override string ToString() => Host + ":" + Port;
    }

    /// <summary>A failure of the link; Code is one of the protocol's error codes.</summary>
    public sealed class LinkException(string code, string message, bool fromPeer = false) : Exception(message)
    {
        public string Code { get; } = code;

        /// <summary>True when the Mac, not this PC, ended the exchange.</summary>
        public bool FromPeer { get; } = fromPeer;
    }

    public enum LinkClientState
    {
        Starting,
        NotPaired,
        Connecting,
        Connected,
        Disconnected,
    }

    /// <summary>The state of one paired Mac's link, or of the client as a whole.</summary>
    public sealed class LinkStatus(LinkClientState state, string? macName = null)
    {
        public LinkClientState State { get; } = state;

        public string Describe() => State switch
        {
            LinkClientState.Starting => "Starting…",
            LinkClientState.NotPaired => "Not paired with a Mac",
            LinkClientState.Connecting => "Connecting to " + macName + "…",
            LinkClientState.Connected => "Connected to " + macName,
            _ => macName + " is not reachable",
        };

        /// <summary>One line for the tooltip: a lone link describes itself; several are counted.</summary>
        public static string Summarize(IReadOnlyList<LinkStatus> statuses)
        {
            if (statuses.Count == 0)
            {
                return new LinkStatus(LinkClientState.Starting).Describe();
            }

            if (statuses.Count == 1)
            {
                return statuses[0].Describe();
            }

            int connected = statuses.Count(s => s.State == LinkClientState.Connected);
            return connected == statuses.Count
                ? $"Connected to {connected} Macs"
                : $"Connected to {connected} of {statuses.Count} Macs";
        }
    }

    public enum ClipSendOutcome
    {
        Sent,
        NotConnected,
        TooLarge,
    }

    public sealed record SendResult(ClipSendOutcome Outcome);

    public sealed class LinkUnpairedEventArgs(PairedMac mac, UnpairReason reason) : EventArgs
    {
        public PairedMac Mac { get; } = mac;
        public UnpairReason Reason { get; } = reason;
    }

    public sealed class ClipReceivedEventArgs(ClipContent content, PairedMac mac) : EventArgs
    {
        public ClipContent Content { get; } = content;
        public PairedMac Mac { get; } = mac;
    }
}

namespace Tailfeather.Link.Clipboard
{
    /// <summary>One clip as it crosses the link: UTF-8 text, a PNG, or both.</summary>
    public sealed class ClipContent
    {
        private ClipContent(byte[]? textUtf8, byte[]? png, DateTimeOffset copiedAt)
        {
            TextUtf8 = textUtf8;
            Png = png;
            CopiedAt = copiedAt;
        }

        public byte[]? TextUtf8 { get; }
        public byte[]? Png { get; }
        public DateTimeOffset CopiedAt { get; }
        public long Size => (TextUtf8?.Length ?? 0) + (Png?.Length ?? 0);

        /// <summary>Null when there is neither text nor image, so nothing is sent.</summary>
        public static ClipContent? Create(string? text, byte[]? png, DateTimeOffset copiedAt)
        {
            text = string.IsNullOrEmpty(text) ? null : text;
            png = png is { Length: > 0 } ? png : null;
            return text is null && png is null
                ? null
                : new ClipContent(text is null ? null : System.Text.Encoding.UTF8.GetBytes(text), png, copiedAt);
        }
    }
}

namespace Tailfeather.Link.Diagnostics
{
    public enum LinkLogLevel
    {
        Information,
        Warning,
        Error,
    }

    public interface ILinkLog
    {
        void Write(LinkLogLevel level, string message);
    }
}
