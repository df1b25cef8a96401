// Stand-in for the Mac side of the link, which is a separate program not in this repository. A
// console program: it advertises itself by mDNS, pairs, keeps its key and paired PCs in a state
// folder, prints what it receives and sends clips on command. The protocol is Tailfeather.Link's.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Tailfeather.Link;
using Tailfeather.Link.Clipboard;
using Tailfeather.Link.Discovery;
using Tailfeather.Link.Identity;

namespace Tailfeather.Stubs;

public sealed class MacStandIn : IDisposable
{
    private readonly string folder;
    private readonly string name;
    private readonly ILinkIdentity identity;
    private readonly TcpListener listener;
    private readonly UdpClient mdns = new();
    private readonly Dictionary<string, string> pcs = [];
    private readonly Dictionary<string, LinkConnection> linked = [];
    private Pairing? pairing;
    private int clips;

    /// <param name="identity">The Mac's key; by default the one kept in <paramref name="folder"/>.</param>
    public MacStandIn(string folder, string name, int port, ILinkIdentity? identity = null)
    {
        this.folder = folder;
        this.name = name;
        Directory.CreateDirectory(folder);
        this.identity = identity ?? new RsaLinkIdentity(LoadKey(Path.Combine(folder, "key.xml")));
        foreach (string line in File.Exists(PcsFile) ? File.ReadAllLines(PcsFile) : [])
        {
            pcs[line.Split('\t')[0]] = line.Split('\t')[1];
        }

        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        _ = AcceptAsync();
        _ = AnswerAsync();
    }

    public event Action<string>? Said;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public string Id => identity.Fingerprint;
    public bool PairingOpen { get; set; }

    private string PcsFile => Path.Combine(folder, "pcs.txt");

    public static void Main(string[] args)
    {
        using MacStandIn mac = new(args.Length > 0 ? args[0] : "mac-state", args.Length > 1 ? args[1] : "Test Mac",
            args.Length > 2 ? int.Parse(args[2]) : LinkEndpoint.DefaultPort);
        mac.Said += Console.WriteLine;
        Console.WriteLine($"listening on port {mac.Port}, id {mac.Id}");
        Console.WriteLine("commands: open, close, confirm, cancel, text <words, \\n for a new line>, png <file>, unpair, forget, quit");
        for (string? line; (line = Console.ReadLine()) is not null and not "quit";)
        {
            mac.Run(line).Wait();
        }
    }

    public async Task Run(string command)
    {
        string[] words = command.Trim().Split([' '], 2);
        string argument = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "open" or "close":
                PairingOpen = words[0] == "open";
                Say("pairing screen " + (PairingOpen ? "open" : "closed"));
                break;
            case "confirm" when pairing is { } p:
                await p.Connection.SendAsync(LinkProtocol.Message("confirm"));
                p.Confirmed(here: true);
                break;
            case "cancel" when pairing is { } p:
                await SendLastAsync(p.Connection, "cancel");
                p.Connection.Dispose();
                break;
            case "text":
                await SendAsync(ClipContent.Create(argument.Replace("\\n", "\n"), null, DateTimeOffset.UtcNow)!);
                break;
            case "png":
                await SendAsync(ClipContent.Create(null, File.ReadAllBytes(argument), DateTimeOffset.UtcNow)!);
                break;
            case "unpair" or "forget":
                foreach (KeyValuePair<string, LinkConnection> link in Linked())
                {
                    if (words[0] == "unpair")
                    {
                        await SendLastAsync(link.Value, "unpair");
                    }

                    link.Value.Dispose();
                }

                lock (pcs)
                {
                    pcs.Clear();
                    SavePcs();
                }

                Say(words[0] == "unpair" ? "unpaired every PC" : "forgot every PC");
                break;
            default:
                Say("not now: " + command);
                break;
        }
    }

    public void Dispose()
    {
        listener.Stop();
        mdns.Close();
        foreach (KeyValuePair<string, LinkConnection> link in Linked())
        {
            link.Value.Dispose();
        }

        pairing?.Connection.Dispose();
    }

    /// <summary>Sends a message the PC answers by closing the connection, which may end the send here first.</summary>
    private static async Task SendLastAsync(LinkConnection connection, string type)
    {
        try
        {
            await connection.SendAsync(LinkProtocol.Message(type));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }

    private static RSA LoadKey(string path)
    {
        RSA rsa = new RSACryptoServiceProvider(2048);
        if (File.Exists(path))
        {
            rsa.FromXmlString(File.ReadAllText(path));
        }
        else
        {
            File.WriteAllText(path, rsa.ToXmlString(true));
        }

        return rsa;
    }

    private void Say(string line) => Said?.Invoke(line);

    private KeyValuePair<string, LinkConnection>[] Linked()
    {
        lock (linked)
        {
            return [.. linked];
        }
    }

    private void SavePcs() => File.WriteAllLines(PcsFile, pcs.Select(p => p.Key + "\t" + p.Value));

    private async Task SendAsync(ClipContent clip)
    {
        foreach (KeyValuePair<string, LinkConnection> link in Linked())
        {
            await link.Value.SendAsync(LinkProtocol.Clip(clip));
        }

        Say($"sent a clip of {clip.Size} bytes to {Linked().Length} PC(s)");
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient tcp;
            try
            {
                tcp = await listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(new LinkConnection(tcp)));
        }
    }

    private async Task ServeAsync(LinkConnection connection)
    {
        using (connection)
        {
            byte[] nonce = LinkProtocol.NewNonce();
            await connection.SendAsync(LinkProtocol.Hello(identity, name, nonce));
            JsonObject? message = await connection.ReceiveAsync();
            PeerHello pc;
            try
            {
                pc = LinkProtocol.ReadHello(message);
                LinkProtocol.CheckSignature(pc.Key, nonce, message);
            }
            catch (LinkException e)
            {
                Say("refused a PC: " + e.Code);
                await connection.SendAsync(LinkProtocol.Message("error", e.Code is "unsupported-version" ? e.Code : "bad-handshake"));
                return;
            }

            string? refusal;
            lock (pcs)
            {
                refusal = pc.Mode == "pair" ? (!PairingOpen ? "pairing-closed" : pairing is not null ? "busy" : null)
                    : !pcs.ContainsKey(pc.Id) ? "unknown-pc" : null;
                if (refusal is null && pc.Mode == "pair")
                {
                    pairing = new Pairing(this, connection, pc);
                }
                else if (refusal is null)
                {
                    // Linked before the welcome, so a command right after the PC shows it connected reaches it.
                    lock (linked)
                    {
                        linked[pc.Id] = connection;
                    }
                }
            }

            if (refusal is not null)
            {
                Say($"refused {pc.Name}: {refusal}");
                await connection.SendAsync(LinkProtocol.Message("error", refusal));
                return;
            }

            await connection.SendAsync(LinkProtocol.Signed(LinkProtocol.Message("welcome"), identity, pc.Nonce));
            if (pc.Mode == "pair")
            {
                Say($"code {LinkProtocol.PairingCode(pc.Key, identity.PublicKey, pc.Nonce, nonce)} for {pc.Name}");
                await pairing!.RunAsync();
                pairing = null;
            }
            else
            {
                await LinkAsync(connection, pc);
            }
        }
    }

    private async Task LinkAsync(LinkConnection connection, PeerHello pc)
    {
        Say("connected " + pc.Name);
        while (await connection.ReceiveAsync() is { } message)
        {
            if ((string?)message["type"] == "unpair")
            {
                lock (pcs)
                {
                    pcs.Remove(pc.Id);
                    SavePcs();
                }

                Say("unpaired by " + pc.Name);
            }
            else if ((string?)message["type"] == "clip" && LinkProtocol.ReadClip(message) is { } clip)
            {
                if (clip.TextUtf8 is not null)
                {
                    Say("text from " + pc.Name + ": " + System.Text.Encoding.UTF8.GetString(clip.TextUtf8));
                }

                if (clip.Png is not null)
                {
                    string file = Path.Combine(folder, $"clip-{Interlocked.Increment(ref clips)}.png");
                    File.WriteAllBytes(file, clip.Png);
                    Say($"png from {pc.Name}: {clip.Png.Length} bytes saved to {file}");
                }
            }
        }

        lock (linked)
        {
            linked.Remove(pc.Id);
        }

        Say("disconnected " + pc.Name);
    }

    /// <summary>Answers the link's mDNS query from the live state: name, port, id, pairing screen.</summary>
    private async Task AnswerAsync()
    {
        try
        {
            mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mdns.Client.Bind(new IPEndPoint(IPAddress.Any, Mdns.Group.Port));
            mdns.JoinMulticastGroup(Mdns.Group.Address);
            while (true)
            {
                UdpReceiveResult query = await mdns.ReceiveAsync();
                if (Mdns.IsQuery(query.Buffer))
                {
                    using Socket route = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    route.Connect(query.RemoteEndPoint);
                    byte[] answer = Mdns.Answer(name, Dns.GetHostName(), Port, ((IPEndPoint)route.LocalEndPoint).Address,
                        "v=1", "id=" + Id, "pairing=" + (PairingOpen ? "open" : "closed"));
                    await mdns.SendAsync(answer, answer.Length, query.RemoteEndPoint);
                }
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            Say("mDNS stopped: " + e.Message);
        }
    }

    private sealed class Pairing(MacStandIn mac, LinkConnection connection, PeerHello pc)
    {
        private bool here;
        private bool there;

        public LinkConnection Connection { get; } = connection;

        public void Confirmed(bool here)
        {
            lock (this)
            {
                this.here |= here;
                there |= !here;
                if (!(this.here && there))
                {
                    return;
                }
            }

            lock (mac.pcs)
            {
                mac.pcs[pc.Id] = pc.Name;
                mac.SavePcs();
            }

            mac.Say("paired with " + pc.Name);
            Connection.Dispose();
        }

        public async Task RunAsync()
        {
            while (await Connection.ReceiveAsync() is { } message)
            {
                if ((string?)message["type"] == "confirm")
                {
                    Confirmed(here: false);
                }
                else if ((string?)message["type"] == "cancel")
                {
                    mac.Say("pairing cancelled by " + pc.Name);
                    return;
                }
            }

            mac.Say("pairing with " + pc.Name + " ended");
        }
    }
}
