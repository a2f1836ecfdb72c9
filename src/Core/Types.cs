using System.Text.Json.Serialization;

namespace Handoff.Core;

/// <summary>One file of a transfer or phone link; the path is relative and '/' separated.</summary>
public sealed class Item
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Bytes moved so far.</summary>
    [JsonIgnore] public long Sent { get; set; }
}

/// <summary>One line of the history, as Db.Row reads it.</summary>
public sealed class HistoryRow
{
    public long Id, Ts, Bytes, Ms;
    public int Items;
    public string Xfer = "", Dir = "", DeviceId = "", DeviceName = "", Kind = "", Summary = "", Result = "", Detail = "", Path = "", Text = "";
    /// <summary>Bytes per second.</summary>
    public double Speed => Ms > 0 ? Bytes * 1000.0 / Ms : 0;
}

/// <summary>A device as the pages show it: trusted, heard on the network, or both.</summary>
public sealed class DeviceView
{
    public string Id = "", Name = "", Host = "";
    public int Port;
    public bool Online, Verified, AutoAccept, KeyChanged, Manual;
}

/// <summary>One transfer, live or finished, as the transfer cards read it.</summary>
public sealed class Transfer
{
    public string Xfer = "", DeviceId = "", DeviceName = "", Kind = "files", Summary = "", Text = "", Landing = "", Note = "";
    public bool Incoming, PausedLocal;
    public XferState State;
    public List<Item> Items = new();
    public long Total, Done, EtaMs = -1, ActiveMs;
    public int FileCount, FilesOk, FilesFailed, Current = -1;
    /// <summary>Bytes per second just now.</summary>
    public double Speed;
    public bool Finished => State >= XferState.Done;
}

/// <summary>A network this PC is on, and whether Handoff may be active there.</summary>
public sealed class Network
{
    /// <summary>The network's name as Windows gives it; AllowedNetwork.Id keys on it.</summary>
    public string Id = "", Name = "", Address = "", Adapter = "";
    public NetworkListManager.NLM_NETWORK_CATEGORY Category;
    public bool Allowed;
    public string CategoryText => Category switch
    {
        NetworkListManager.NLM_NETWORK_CATEGORY.Private => "Private",
        NetworkListManager.NLM_NETWORK_CATEGORY.DomainAuthenticated => "Domain",
        _ => "Public",
    };
}
