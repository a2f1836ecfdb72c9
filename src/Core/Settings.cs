using System.Text.Json.Serialization;

namespace Handoff.Core;

public sealed class Settings
{
    public string DeviceName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public int Port { get; set; } = 53530;
    /// <summary>
    /// An override set for this run takes precedence over the saved port without being saved.
    /// </summary>
    [JsonIgnore] public int EffectivePort => Paths.PortOverride ?? Port;
    /// <summary>
    /// The phone page always listens one port above, e.g. 53531 with the default 53530.
    /// </summary>
    [JsonIgnore] public int PhonePort => EffectivePort + 1;
    public string ReceivedFolder { get; set; } = "";
    /// <summary>The folder in use: the chosen one, or the default when none is set.</summary>
    [JsonIgnore] public string Received => string.IsNullOrWhiteSpace(ReceivedFolder) ? Paths.DefaultReceived : ReceivedFolder;
    public bool SubfolderPerSender { get; set; } = true;
    public bool FirewallIntroDone { get; set; }
    /// <summary>The Wi-Fi networks Handoff may use. Empty means every network, the default.</summary>
    public List<AllowedNetwork> AllowedNetworks { get; set; } = new();
    public List<ManualPeer> ManualPeers { get; set; } = new();
    public int PhoneMinutes { get; set; } = 10;
    public string Theme { get; set; } = "system";
}

public sealed class ManualPeer
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>An allowed network: its BSSID when the adapter gave one, its SSID as a fallback.</summary>
public sealed class AllowedNetwork
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class Device
{
    public string Id = "";
    public string Name = "";
    public string Fingerprint = ""; // SHA-256 of the public key, lower-case hex
    public string Host = "";        // last known address
    public int Port;
    public bool AutoAccept;
    public bool Manual;
    public long Added;
    public long LastSeen;
}
