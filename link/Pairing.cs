using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Tailfeather.Link.Pairing;

/// <summary>A Mac this PC is paired with, and the address it was last reached at.</summary>
public sealed record PairedMac(string Name, string Fingerprint, string Host, int Port)
{
    [JsonIgnore]
    public LinkEndpoint Endpoint => new(Host, Port);
}

public enum UnpairReason
{
    /// <summary>Unpaired from this PC's menu.</summary>
    UnpairedHere,
    /// <summary>The Mac sent unpair.</summary>
    RejectedByMac,
    /// <summary>The Mac answered that it does not know this PC.</summary>
    MacForgotUs,
}

/// <summary>Where the paired Macs are kept between runs.</summary>
public interface IPairingStore
{
    IReadOnlyList<PairedMac> LoadPairedMacs();

    void SavePairedMacs(IReadOnlyList<PairedMac> macs);
}

/// <summary>
/// A pairing in progress on an open connection: both sides show the code and confirm. The Mac stores
/// this PC and closes the connection once both have confirmed; that close completes the pairing.
/// </summary>
public sealed class PairingSession
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    private readonly LinkConnection connection;
    private readonly PairedMac mac;
    private readonly string code;
    private readonly Action<PairedMac> paired;
    private readonly TaskCompletionSource<PairedMac> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool confirmedHere;
    private bool confirmedThere;

    internal PairingSession(LinkConnection connection, PairedMac mac, string code, Action<PairedMac> paired)
    {
        this.connection = connection;
        this.mac = mac;
        this.code = code;
        this.paired = paired;
        _ = RunAsync();
    }

    public string MacName => mac.Name;

    public string FormattedCode => code.Substring(0, 3) + " " + code.Substring(3);

    public Task<PairedMac> Completion => completion.Task;

    public void Confirm()
    {
        confirmedHere = true;
        _ = SendAsync("confirm");
    }

    public async Task CancelAsync()
    {
        await SendAsync("cancel");
        Fail(new LinkException("cancelled", "Pairing was cancelled on this PC."));
    }

    private async Task RunAsync()
    {
        using CancellationTokenSource timer = new(Timeout);
        using CancellationTokenRegistration _ = timer.Token.Register(() =>
            Fail(new LinkException("timeout", "Pairing was not confirmed on both sides within two minutes.")));
        while (!completion.Task.IsCompleted)
        {
            JsonObject? message;
            try
            {
                message = await connection.ReceiveAsync();
            }
            catch (LinkException e)
            {
                Fail(e);
                return;
            }

            switch ((string?)message?["type"])
            {
                case "confirm":
                    confirmedThere = true;
                    break;
                case "cancel":
                    Fail(new LinkException("cancelled", "Pairing was cancelled on the Mac.", fromPeer: true));
                    return;
                case null when confirmedHere && confirmedThere && !completion.Task.IsCompleted:
                    connection.Dispose();
                    paired(mac);
                    completion.TrySetResult(mac);
                    return;
                case null:
                    Fail(LinkProtocol.Lost());
                    return;
            }
        }
    }

    private async Task SendAsync(string type)
    {
        try
        {
            await connection.SendAsync(LinkProtocol.Message(type));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // A connection already gone ends the session through RunAsync.
        }
    }

    private void Fail(LinkException error)
    {
        if (completion.TrySetException(error))
        {
            connection.Dispose();
        }
    }
}
