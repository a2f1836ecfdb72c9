namespace Handoff.Core;

// ---- errors --------------------------------------------------------------------------------

public sealed class DeclinedException(string message) : Exception(message);

/// <summary>A device found on the network (or typed in by hand): where to reach it, and who it claims to be.</summary>
public sealed class Peer
{
    /// <summary>
    /// Fields default to empty strings instead of null, so an unfilled peer can be shown or
    /// compared without null checks.
    /// </summary>
    public string Id = "";
    public string Name = "";
    public string Host = "";
    public int Port;
    public string Fp = "";
    public long Heard;
    /// <summary>
    /// Set for a peer entered by hand rather than found on the network.
    /// </summary>
    public bool Manual;
    public bool Reachable;
}
