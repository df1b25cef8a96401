/*
 * Carries link messages over TCP and defines their content. LinkConnection writes each JSON object
 * as a 4-byte big-endian length plus a UTF-8 body, lets one writer through at a time, and reads
 * frames back, turning a closed or broken socket into null. LinkProtocol builds the hello with a
 * fresh nonce, signs the peer's nonce, checks that a peer's id is the fingerprint of its key and
 * that its signature verifies, derives the six-digit pairing code, and converts clips to and from
 * JSON.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Tailfeather.Link.Clipboard;
using Tailfeather.Link.Identity;

namespace Tailfeather.Link;

/// <summary>One TCP connection of the link: frames of a 4-byte big-endian length and a UTF-8 JSON object.</summary>
public sealed class LinkConnection(TcpClient tcp) : IDisposable
{
    /// <summary>Room for the largest clip once base64 and JSON have grown it.</summary>
    public const int MaxFrameBytes = 32 << 20;

    /// <summary>
    /// One writer at a time, so two frames, e.g. a clip and an unpair, never interleave on the
    /// stream.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1, 1);

    public static async Task<LinkConnection> ConnectAsync(LinkEndpoint endpoint, CancellationToken cancellationToken)
    {
        TcpClient tcp = new();
        try
        {
            // netstandard2.0's ConnectAsync takes no token; closing the socket stops it instead.
            using (cancellationToken.Register(tcp.Close))
            {
                // When the token fires during the connect, the registration closes the socket,
                // which ends this await with an exception.
                await tcp.ConnectAsync(endpoint.Host, endpoint.Port);
            }

            return new LinkConnection(tcp);
        }
        catch (Exception e)
        {
            tcp.Close();
            // A cancelled token surfaces as OperationCanceledException; any other failure becomes
            // "connection-failed".
            cancellationToken.ThrowIfCancellationRequested();
            throw new LinkException("connection-failed", "Could not connect to " + endpoint + ": " + e.Message);
        }
    }

    public async Task SendAsync(JsonObject message, CancellationToken cancellationToken = default)
    {
        // The frame is built before taking the lock, so serialising a large clip doesn't hold up
        // other senders.
        byte[] body = Encoding.UTF8.GetBytes(message.ToJsonString());
        byte[] frame = new byte[4 + body.Length];
        // The length counts body bytes only, e.g. an 11-byte body gets the prefix 00 00 00 0B.
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        // The token covers both the wait for the lock and the write.
        await sending.WaitAsync(cancellationToken);
        try
        {
            await tcp.GetStream().WriteAsync(frame, 0, frame.Length, cancellationToken);
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>The next message; null once the connection is closed, by either side.</summary>
    public async Task<JsonObject?> ReceiveAsync()
    {
        try
        {
            byte[]? head = await ReadAsync(4);
            // A connection closed before the length yields 0, which passes the range check.
            int length = head is null ? 0 : BinaryPrimitives.ReadInt32BigEndian(head);
            // Rejected before allocating, so a bogus length can't force a huge buffer.
            if (length is < 0 or > MaxFrameBytes)
            {
                throw new LinkException("connection-lost", "The peer sent a frame of " + length + " bytes.");
            }

            byte[]? body = head is null ? null : await ReadAsync(length);
            // A body that parses to something other than an object yields null, the same as a
            // close.
            return body is null ? null : JsonNode.Parse(body) as JsonObject;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException or InvalidOperationException)
        {
            // Socket failures and disposal read as a closed connection rather than an error.
            return null;
        }
        catch (System.Text.Json.JsonException e)
        {
            // Malformed JSON is reported as a lost connection with its own message.
            throw new LinkException("connection-lost", "The peer sent a frame that is not JSON: " + e.Message);
        }
    }

    public void Dispose() => tcp.Close();

    private async Task<byte[]?> ReadAsync(int count)
    {
        byte[] buffer = new byte[count];
        // A stream read may return fewer bytes than asked for, so reading repeats until count is
        // filled; end of stream midway gives null.
        for (int read = 0, n; read < count; read += n)
        {
            if ((n = await tcp.GetStream().ReadAsync(buffer, read, count - read)) == 0)
            {
                return null;
            }
        }

        return buffer;
    }
}

/// <summary>A peer's hello, checked: its id is the fingerprint of the key it sent.</summary>
public sealed record PeerHello(string Name, string Id, byte[] Key, byte[] Nonce, string? Mode);

/// <summary>The messages both sides of the link build and check.</summary>
public static class LinkProtocol
{
    /// <summary>
    /// Sent in every hello; a peer hello with a different version is refused.
    /// </summary>
    public const int Version = 1;

    public static byte[] NewNonce()
    {
        // 32 random bytes, fresh for each handshake, so each signature covers a value new to that
        // handshake.
        byte[] nonce = new byte[32];
        using RandomNumberGenerator random = RandomNumberGenerator.Create();
        random.GetBytes(nonce);
        return nonce;
    }

    public static JsonObject Message(string type, string? code = null) =>
        code is null ? new() { ["type"] = type } : new() { ["type"] = type, ["code"] = code };

    public static JsonObject Hello(ILinkIdentity identity, string name, byte[] nonce) => new()
    {
        ["type"] = "hello",
        ["version"] = Version,
        ["name"] = name,
        ["id"] = identity.Fingerprint,
        ["key"] = Convert.ToBase64String(identity.PublicKey),
        ["nonce"] = Convert.ToBase64String(nonce),
    };

    /// <summary>The answer that proves this side holds its key: its signature of the peer's nonce.</summary>
    public static JsonObject Signed(JsonObject message, ILinkIdentity identity, byte[] peerNonce)
    {
        // The same object is changed and returned, so the caller's hello gains the signature.
        message["sig"] = Convert.ToBase64String(identity.Sign(peerNonce));
        return message;
    }

    public static PeerHello ReadHello(JsonObject? hello)
    {
        if (hello is null)
        {
            throw Lost();
        }

        // A hello without a version field passes this check; only an explicit different version is
        // refused.
        if ((string?)hello["type"] == "hello" && (int?)hello["version"] is { } version && version != Version)
        {
            throw new LinkException("unsupported-version", "The peer speaks version " + version + ".");
        }

        try
        {
            byte[] key = Convert.FromBase64String((string)hello["key"]!);
            string id = (string)hello["id"]!;
            // The id must equal the hex SHA-256 of the sent key, case-insensitively, which binds
            // the name and id to that key.
            if ((string?)hello["type"] == "hello" && id.Equals(RsaLinkIdentity.FingerprintOf(key), StringComparison.OrdinalIgnoreCase))
            {
                // A missing name falls back to the id.
                return new PeerHello((string?)hello["name"] ?? id, id, key,
                    Convert.FromBase64String((string)hello["nonce"]!), (string?)hello["mode"]);
            }
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or ArgumentNullException)
        {
        }

        // Any missing or malformed field, or a mismatched id, ends up here as bad-handshake.
        throw BadHandshake("The peer's hello does not match its key.");
    }

    /// <summary>Throws bad-handshake unless the message carries the key's signature of our nonce.</summary>
    public static void CheckSignature(byte[] key, byte[] nonce, JsonObject? message)
    {
        if (message is null)
        {
            throw Lost();
        }

        // A refusal carries its reason as code, e.g. "unknown-pc", which callers can act on.
        if ((string?)message["type"] == "error")
        {
            string code = (string?)message["code"] ?? "connection-lost";
            throw new LinkException(code, "The peer refused: " + code + ".");
        }

        // A missing signature or one that fails to verify against this side's nonce is refused.
        if (message["sig"] is not { } sig || !RsaLinkIdentity.Verify(key, nonce, Convert.FromBase64String((string)sig!)))
        {
            throw BadHandshake("The peer's signature did not verify.");
        }
    }

    /// <summary>The six digits both sides show: SHA-256 of both keys and both nonces, PC first.</summary>
    public static string PairingCode(byte[] pcKey, byte[] macKey, byte[] pcNonce, byte[] macNonce)
    {
        using SHA256 sha = SHA256.Create();
        // The fixed order, PC values before Mac values, is what lets both sides reach the same
        // digits.
        byte[] hash = sha.ComputeHash([.. pcKey, .. macKey, .. pcNonce, .. macNonce]);
        // The first four hash bytes are read as a big-endian number, taken modulo one million and
        // zero-padded, e.g. 00 00 30 39 gives 12345 and so "012345".
        return (BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// Absent text or image is written as JSON null; copiedAt uses the round-trip format so its
    /// offset survives.
    /// </summary>
    public static JsonObject Clip(ClipContent clip) => new()
    {
        ["type"] = "clip",
        ["text"] = clip.TextUtf8 is null ? null : Encoding.UTF8.GetString(clip.TextUtf8),
        ["png"] = clip.Png is null ? null : Convert.ToBase64String(clip.Png),
        ["copiedAt"] = clip.CopiedAt.ToString("O"),
    };

    /// <summary>
    /// A missing or unreadable copiedAt becomes the current UTC time; a null result makes the
    /// receiver drop the clip.
    /// </summary>
    public static ClipContent? ReadClip(JsonObject message) => ClipContent.Create(
        (string?)message["text"],
        message["png"] is { } png ? Convert.FromBase64String((string)png!) : null,
        DateTimeOffset.TryParse((string?)message["copiedAt"], out DateTimeOffset at) ? at : DateTimeOffset.UtcNow);

    public static LinkException Lost() => new("connection-lost", "The connection closed.");

    private static LinkException BadHandshake(string message) => new("bad-handshake", message);
}
