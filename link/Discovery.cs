/*
 * Sends one mDNS PTR query for the link's service from a fresh UDP socket and gathers answers
 * until a time window closes. Each answer is parsed by Mdns.Read into a DiscoveredMac. Mdns also
 * builds the packets of the other role: Answer for a responder, and IsQuery to spot incoming
 * queries. ReadName follows DNS name compression for every name read. Results are keyed by id, or
 * by name when there is no id, so a repeated answer replaces the earlier one; when a single id is
 * sought, the first match ends the search.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Tailfeather.Link.Diagnostics;

namespace Tailfeather.Link.Discovery;

public interface IMacDiscovery
{
    /// <summary>The Macs that answer within <paramref name="duration"/>; every Mac when <paramref name="macId"/> is null.</summary>
    Task<IReadOnlyList<DiscoveredMac>> DiscoverAsync(TimeSpan duration, string? macId, CancellationToken cancellationToken);
}

public sealed record DiscoveredMac(string Name, LinkEndpoint Endpoint, string? Id, bool PairingOpen, bool SpeaksVersion1);

/// <summary>Asks the local network for the link's service by mDNS and reads the Macs' answers.</summary>
public sealed class MdnsDiscovery(ILinkLog log) : IMacDiscovery
{
    public async Task<IReadOnlyList<DiscoveredMac>> DiscoverAsync(TimeSpan duration, string? macId, CancellationToken cancellationToken)
    {
        // Keyed by id, falling back to the name, so the same Mac answering twice yields one entry
        // holding its latest answer.
        Dictionary<string, DiscoveredMac> found = [];
        using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends on the caller's cancellation or after duration, whichever comes
        // first; either one closes the socket through the registration below.
        window.CancelAfter(duration);
        try
        {
            using UdpClient udp = new(0);
            // UdpClient.ReceiveAsync takes no token on netstandard2.0; closing the socket ends the wait.
            using CancellationTokenRegistration _ = window.Token.Register(udp.Close);
            byte[] query = Mdns.Query();
            // The query goes out once; answers arriving later in the window are still read, but
            // nothing is re-sent.
            await udp.SendAsync(query, query.Length, Mdns.Group);
            while (true)
            {
                // The loop has two exits: break once a sought id is found, or the exception thrown
                // when the window closes the socket.
                UdpReceiveResult answer = await udp.ReceiveAsync();
                // Read gives null for queries, foreign services and malformed packets, so these
                // are skipped without ending the loop.
                if (Mdns.Read(answer.Buffer, answer.RemoteEndPoint.Address) is { } mac
                    && (macId is null || macId.Equals(mac.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    found[mac.Id ?? mac.Name] = mac;
                    if (macId is not null)
                    {
                        // With a specific id, the first matching answer ends the wait, so the list
                        // holds at most one Mac.
                        break;
                    }
                }
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            // A closed window is the normal way out of the loop, so only a socket failure before
            // the window ends is logged.
            if (!window.IsCancellationRequested)
            {
                log.Write(LinkLogLevel.Warning, "Looking for Macs failed: " + e.Message);
            }
        }

        // Only the caller's own cancellation throws; an expired window returns whatever was found,
        // possibly an empty list.
        cancellationToken.ThrowIfCancellationRequested();
        return [.. found.Values];
    }
}

/// <summary>The few DNS records of the link's mDNS service: the PTR query and the Mac's PTR, SRV, TXT and A answer.</summary>
public static class Mdns
{
    public const string Service = "_tailfeather._tcp.local";
    public static readonly IPEndPoint Group = new(IPAddress.Parse("224.0.0.251"), 5353);

    /// <summary>
    /// Standard DNS record type codes; only their low byte is written or compared, since all are
    /// below 256.
    /// </summary>
    private const int A = 1, Ptr = 12, Txt = 16, Srv = 33, Any = 255;

    /// <summary>A PTR question with the unicast-response bit, so the answer comes back to this socket.</summary>
    public static byte[] Query() => [0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, .. Name(Service), 0, Ptr, 0x80, 1];

    /// <summary>
    /// True when the header's response bit is clear, the question count's low byte is non-zero, and
    /// the first question asks for Service with type PTR or ANY. A packet too short for these reads
    /// gives false.
    /// </summary>
    public static bool IsQuery(byte[] packet)
    {
        try
        {
            // The DNS header is 12 bytes; the first question starts right after it.
            int offset = 12;
            return (packet[2] & 0x80) == 0 && packet[5] > 0
                && ReadName(packet, ref offset).Equals(Service, StringComparison.OrdinalIgnoreCase)
                && packet[offset + 1] is Ptr or Any;
        }
        catch (IndexOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds an authoritative response with four answers: PTR from the service to the instance,
    /// SRV giving host and port, TXT with each string prefixed by its byte length, and A with the
    /// address bytes.
    /// </summary>
    public static byte[] Answer(string instance, string host, int port, IPAddress address, params string[] txt)
    {
        // Dots become spaces so the instance stays a single label, e.g. "Desk.One" gives "Desk
        // One._tailfeather._tcp.local".
        string full = instance.Replace(".", " ") + "." + Service;
        host = host + ".local";
        return
        [
            0, 0, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0,
            .. Record(Service, Ptr, Name(full)),
            .. Record(full, Srv, [0, 0, 0, 0, (byte)(port >> 8), (byte)port, .. Name(host)]),
            .. Record(full, Txt, [.. txt.SelectMany(t => (byte[])[(byte)Encoding.UTF8.GetByteCount(t), .. Encoding.UTF8.GetBytes(t)])]),
            .. Record(host, A, address.GetAddressBytes()),
        ];
    }

    /// <summary>The Mac an answer describes; null for anything else.</summary>
    public static DiscoveredMac? Read(byte[] packet, IPAddress sender)
    {
        try
        {
            // Only responses (the header's top flag bit set) can describe a Mac.
            if ((packet[2] & 0x80) == 0)
            {
                return null;
            }

            int offset = 12;
            // Questions are skipped: each is a name followed by two bytes of type and two of
            // class.
            for (int i = packet[4] << 8 | packet[5]; i > 0; i--)
            {
                ReadName(packet, ref offset);
                offset += 4;
            }

            string? instance = null, target = null;
            int port = 0;
            Dictionary<string, string> txt = [];
            Dictionary<string, IPAddress> addresses = new(StringComparer.OrdinalIgnoreCase);
            // Answer, authority and additional records are read as one run, so SRV, TXT and A are
            // found whichever section carries them.
            for (int i = (packet[6] << 8 | packet[7]) + (packet[8] << 8 | packet[9]) + (packet[10] << 8 | packet[11]); i > 0; i--)
            {
                string name = ReadName(packet, ref offset);
                // After the name come type (2 bytes), class (2), TTL (4) and data length (2), so
                // the data begins 10 bytes on.
                int type = packet[offset] << 8 | packet[offset + 1], length = packet[offset + 8] << 8 | packet[offset + 9];
                int data = offset + 10;
                // The offset moves past the data before it is parsed; parsing reads through the
                // copy in data, so the next record's start is unaffected.
                offset = data + length;
                switch (type)
                {
                    case Ptr when name.Equals(Service, StringComparison.OrdinalIgnoreCase):
                        instance = ReadName(packet, ref data);
                        break;
                    case Srv:
                        // SRV data is priority (2), weight (2), port (2), then the target name.
                        port = packet[data + 4] << 8 | packet[data + 5];
                        data += 6;
                        target = ReadName(packet, ref data);
                        break;
                    case Txt:
                        // Each TXT string splits at the first '='; the key is lowercased, a string
                        // without '=' gets an empty value, and a repeated key keeps its last
                        // value.
                        for (int end = data + length; data < end; data += packet[data] + 1)
                        {
                            string[] pair = Encoding.UTF8.GetString(packet, data + 1, packet[data]).Split(['='], 2);
                            txt[pair[0].ToLowerInvariant()] = pair.Length > 1 ? pair[1] : "";
                        }

                        break;
                    case A when length == 4:
                        // A records are keyed by owner name case-insensitively so the SRV target
                        // can find its address.
                        addresses[name] = new IPAddress(packet.Skip(data).Take(4).ToArray());
                        break;
                }
            }

            // A PTR instance and a non-zero SRV port are required, and the instance must be longer
            // than the service name so a label remains once it is stripped.
            if (instance is null || port == 0 || instance.Length <= Service.Length)
            {
                return null;
            }

            // The A record of the SRV target is preferred; without one the packet's sender address
            // is used.
            IPAddress host = target is not null && addresses.TryGetValue(target, out IPAddress? a) ? a : sender;
            // The trailing "." plus Service is cut off, e.g. "Desk One._tailfeather._tcp.local"
            // gives "Desk One". A "v" of "1,2" sets SpeaksVersion1; "2" does not.
            return new DiscoveredMac(instance.Substring(0, instance.Length - Service.Length - 1),
                new LinkEndpoint(host.ToString(), port), txt.TryGetValue("id", out string? id) ? id : null,
                txt.TryGetValue("pairing", out string? pairing) && pairing == "open",
                txt.TryGetValue("v", out string? version) && version.Split(',').Contains("1"));
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
        {
            // Truncated packets raise IndexOutOfRangeException and pointer loops or bad byte
            // ranges raise ArgumentException; both make the packet count as not an answer.
            return null;
        }
    }

    /// <summary>
    /// Each label is prefixed by its UTF-8 byte length and the name ends with a zero byte, e.g.
    /// "a.local" gives 1 'a' 5 'local' 0.
    /// </summary>
    private static byte[] Name(string name) =>
        [.. name.Split('.').SelectMany(l => (byte[])[(byte)Encoding.UTF8.GetByteCount(l), .. Encoding.UTF8.GetBytes(l)]), 0];

    /// <summary>
    /// Class is IN (1), the TTL is 120 seconds, and the data length is written as two big-endian
    /// bytes.
    /// </summary>
    private static byte[] Record(string name, int type, byte[] data) =>
        [.. Name(name), 0, (byte)type, 0, 1, 0, 0, 0, 120, (byte)(data.Length >> 8), (byte)data.Length, .. data];

    /// <summary>Reads a name, following compression pointers; <paramref name="offset"/> ends after it.</summary>
    private static string ReadName(byte[] packet, ref int offset)
    {
        List<string> labels = [];
        int at = offset, jumps = 0;
        while (packet[at] != 0)
        {
            // A byte with its top two bits set begins a two-byte pointer whose remaining 14 bits
            // give an offset into the packet.
            if ((packet[at] & 0xC0) == 0xC0)
            {
                // Only the first pointer fixes where the name ends in the stream: two bytes after
                // it. Labels reached through later jumps lie elsewhere in the packet.
                if (jumps++ == 0)
                {
                    offset = at + 2;
                }

                // More than 32 jumps is treated as a loop, which Read reports as no answer.
                if (jumps > 32)
                {
                    throw new ArgumentException("A name points in a loop.");
                }

                at = (packet[at] & 0x3F) << 8 | packet[at + 1];
                continue;
            }

            labels.Add(Encoding.UTF8.GetString(packet, at + 1, packet[at]));
            at += packet[at] + 1;
        }

        // A name with no pointer ends just past its terminating zero byte.
        if (jumps == 0)
        {
            offset = at + 1;
        }

        return string.Join(".", labels);
    }
}
