using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;

namespace Handoff.Core;

/// <summary>
/// What joins the parts: finds other PCs (UDP announcements on allowed networks), listens for them (TLS through
/// <see cref="Channel"/>), pairs with them by a code shown on both screens, and moves files and text.
/// </summary>
public sealed partial class Engine
{
    /// <summary>UDP, for announcements; beside the TCP port (EffectivePort) and the phone port.</summary>
    public const int DiscoveryPort = 53529;
    const int AnnounceMs = 2000;
    /// <summary>A device counts as online this long after it was last heard from or answered.</summary>
    const long OnlineMs = 7 * Fmt.Sec;
    /// <summary>How long a user has to compare the code and answer.</summary>
    const int AnswerMs = 5 * 60 * 1000;

    readonly Db _db;
    readonly object _gate = new();
    readonly Dictionary<string, Peer> _peers = new();
    readonly HashSet<string> _pausedPeers = new();
    readonly Dictionary<string, TcpListener> _listeners = new();
    List<Network> _networks = new();
    CancellationTokenSource? _run;
    UdpClient? _udp;
    bool _pauseReceiving;
    int _revision;

    public Engine(Db db)
    {
        _db = db;
        Settings = db.LoadSettings();
        if (Settings.DeviceId == "")
        {
            Settings.DeviceId = Guid.NewGuid().ToString("N");
            if (Settings.DeviceName == "") Settings.DeviceName = Environment.MachineName;
            db.SaveSettings(Settings);
        }
        Me = Identity.LoadOrCreate();
        foreach (var m in Settings.ManualPeers)
            _peers[m.Id] = new Peer { Id = m.Id, Name = m.Name, Host = m.Host, Port = m.Port, Manual = true };
    }

    public Identity Me { get; }
    public Settings Settings { get; }
    public bool Running => _run != null;
    /// <summary>"" or why the port could not be opened.</summary>
    public string ListenError { get; private set; } = "";
    /// <summary>Bumped on every change that a page shows.</summary>
    public int Revision => _revision;
    /// <summary>Shows the code with the other device's name; true when the user says the other screen shows the same.</summary>
    public Func<string, string, Task<bool>>? ConfirmCode { get; set; }

    internal void Bump() => Interlocked.Increment(ref _revision);

    /// <summary>Announced to other PCs; offers are declined while it is on.</summary>
    public bool PauseReceiving
    {
        get => _pauseReceiving;
        set { _pauseReceiving = value; Bump(); Announce(); }
    }

    // ---- start, stop, settings ----------------------------------------------------------------

    /// <summary>Starts finding and listening, once the firewall intro is answered (at once in loopback mode).</summary>
    public void Start()
    {
        CancellationToken ct;
        lock (_gate)
        {
            if (_run != null || (!Settings.FirewallIntroDone && !Paths.Loopback)) return;
            _run = new CancellationTokenSource();
            ct = _run.Token;
            try
            {
                // Bound to any address with ReuseAddress, so every engine on this machine hears each broadcast.
                _udp = new UdpClient(AddressFamily.InterNetwork);
                _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                _ = Task.Run(() => Hear(_udp, ct));
            }
            catch (SocketException ex) { Log.Write("Discovery port: " + ex.Message); }
        }
        Refresh();
        _ = Task.Run(() => Loop(ct));
        Bump();
    }

    public void Stop()
    {
        Announce("bye");
        lock (_gate)
        {
            if (_run == null) return;
            _run.Cancel();
            _run = null;
            _udp?.Dispose();
            foreach (var l in _listeners.Values) l.Stop();
            _listeners.Clear();
        }
        // Transfers see the connection drop: they wait to be resumed, like after any other break.
        foreach (var l in Lives()) l.Ch?.Abort();
        foreach (var p in Shares()) EndShare(p, "Handoff stopped.");
        Bump();
    }

    /// <summary>Changes the settings, saves them and acts on what changed.</summary>
    public void Update(Action<Settings> change)
    {
        var introDone = Settings.FirewallIntroDone;
        lock (_gate)
        {
            change(Settings);
            _db.SaveSettings(Settings);
        }
        Bump();
        if (!introDone && Settings.FirewallIntroDone) Start();
        else if (Running) { Refresh(); Announce(); }
    }

    async Task Loop(CancellationToken ct)
    {
        for (var round = 0; !ct.IsCancellationRequested; round++)
        {
            try
            {
                Refresh();
                Announce();
                if (round % 2 == 0) await ProbeManual(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log.Write("Engine: " + ex.Message); }
            try { await Task.Delay(AnnounceMs, ct); } catch (OperationCanceledException) { }
        }
    }

    // ---- networks and listening ---------------------------------------------------------------

    /// <summary>The running engine's current view of this PC's networks.</summary>
    public List<Network> Networks() { lock (_gate) return _networks.ToList(); }

    /// <summary>This PC's networks, asked now.</summary>
    public List<Network> NetworksNow() => NetworkListManager.Scan(Settings);

    /// <summary>The addresses it listens on: only allowed networks'.</summary>
    public List<string> ListeningOn() { lock (_gate) return _listeners.Keys.Select(k => k[..k.LastIndexOf(':')]).ToList(); }

    /// <summary>Listens on each allowed network at the port in use, and on nothing else.</summary>
    void Refresh()
    {
        var networks = NetworksNow();
        lock (_gate)
        {
            _networks = networks;
            if (_run == null) return;
            // Read under the lock, so a Refresh that began before a port change cannot undo it.
            var port = Settings.EffectivePort;
            var want = networks.Where(n => n.Allowed).Select(n => $"{n.Address}:{port}").ToHashSet();
            foreach (var key in _listeners.Keys.Where(k => !want.Contains(k)).ToList())
            {
                _listeners[key].Stop();
                _listeners.Remove(key);
            }
            var error = "";
            foreach (var key in want.Where(k => !_listeners.ContainsKey(k)))
            {
                var listener = new TcpListener(IPAddress.Parse(key[..key.LastIndexOf(':')]), port);
                try { listener.Start(); }
                catch (SocketException ex)
                {
                    error = $"Port {port} could not be opened ({ex.Message}). Another program may be using it: choose another port in Settings.";
                    continue;
                }
                _listeners[key] = listener;
                var ct = _run.Token;
                _ = Task.Run(() => Accept(listener, ct));
            }
            if (error != ListenError) { ListenError = error; Bump(); }
        }
    }

    async Task Accept(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(ct); }
            catch (Exception) { return; } // stopped
            _ = Task.Run(() => Serve(tcp, ct));
        }
    }

    /// <summary>One incoming connection: a hello, a pairing (perhaps followed by an offer), an offer, or a resume.</summary>
    async Task Serve(TcpClient tcp, CancellationToken ct)
    {
        Channel ch;
        try { ch = await Channel.AcceptAsync(tcp, Me, ct); }
        catch (Exception ex) { Log.Write("Incoming connection: " + ex.Message); return; }
        var handedOn = false;
        try
        {
            while (true)
            {
                var m = await ch.ReadMsg(30_000, ct);
                if (string.IsNullOrEmpty(m.Id)) return;
                if (m.Id != Settings.DeviceId) Hear(m.Id, m.Name, ch.Remote.ToString(), m.Port, ch.PeerFingerprint);
                switch (m.Tag)
                {
                    case "hello":
                        await ch.Send(new Msg { Protocol = 1, Tag = "hello_ok", Id = Settings.DeviceId, Name = Settings.DeviceName, Port = Settings.EffectivePort, Nonce = m.Nonce }, ct);
                        return;
                    case "pair":
                        if (await Pair(ch, m, m.Id, m.Name ?? "", ct) != "") return;
                        continue; // an offer may follow on the same connection
                    case "offer":
                        await Receive(ch, m);
                        return;
                    case "resume":
                        handedOn = Resume(ch, m);
                        return;
                    default:
                        return;
                }
            }
        }
        catch (Exception ex) { Log.Write("Incoming connection: " + ex.Message); }
        finally { if (!handedOn) ch.Dispose(); }
    }

    // ---- discovery ----------------------------------------------------------------------------

    void Announce(string tag = "here")
    {
        if (!Running) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Msg
        {
            Protocol = 1, Tag = tag, Id = Settings.DeviceId, Name = Settings.DeviceName, Port = Settings.EffectivePort,
            Hash = Me.Fingerprint, Ver = Licensing.Version, Reason = PauseReceiving ? "paused" : null,
        }, Channel.Json);
        // In loopback mode nothing leaves the machine: the loopback broadcast address only.
        var target = new IPEndPoint(Paths.Loopback ? IPAddress.Parse("127.255.255.255") : IPAddress.Broadcast, DiscoveryPort);
        foreach (var n in Networks().Where(n => n.Allowed))
        {
            try
            {
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(n.Address), 0)) { EnableBroadcast = true };
                udp.Send(bytes, bytes.Length, target);
            }
            catch (SocketException ex) { Log.Write($"Announcing on {n.Name}: {ex.Message}"); }
        }
    }

    async Task Hear(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(ct); }
            catch (Exception) { return; }
            try
            {
                if (Paths.Loopback && !IPAddress.IsLoopback(r.RemoteEndPoint.Address) || !Networks().Any(n => n.Allowed)) continue;
                var m = JsonSerializer.Deserialize<Msg>(r.Buffer, Channel.Json);
                if (m?.Id is not { Length: > 0 } id || id == Settings.DeviceId) continue;
                if (m.Tag == "bye")
                    lock (_gate) { if (_peers.TryGetValue(id, out var gone)) gone.Heard = 0; }
                else if (m.Tag == "here")
                {
                    Hear(id, m.Name, r.RemoteEndPoint.Address.ToString(), m.Port, m.Hash ?? "");
                    lock (_gate) { if (m.Reason == "paused") _pausedPeers.Add(id); else _pausedPeers.Remove(id); }
                }
                Bump();
            }
            catch (JsonException) { }
        }
    }

    /// <summary>Keeps what a device said about itself and where it was heard from.</summary>
    Peer Hear(string id, string? name, string host, int port, string fp)
    {
        lock (_gate)
        {
            if (!_peers.TryGetValue(id, out var p)) _peers[id] = p = new Peer { Id = id };
            if (!string.IsNullOrEmpty(name)) p.Name = name;
            if (!p.Manual) p.Host = host;
            if (port > 0) p.Port = port;
            if (fp != "") p.Fp = fp;
            p.Heard = Fmt.Now;
            p.Reachable = true;
            return p;
        }
    }

    /// <summary>Devices added by address are not heard on the network; they are asked now and then instead.</summary>
    async Task ProbeManual(CancellationToken ct)
    {
        List<Peer> quiet;
        lock (_gate) quiet = _peers.Values.Where(p => p.Manual && Fmt.Now - p.Heard > OnlineMs / 2).ToList();
        foreach (var p in quiet)
        {
            try { await Hello(p.Host, p.Port, ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { p.Reachable = false; }
        }
    }

    /// <summary>Asks who answers at an address; only a hello_ok that echoes the nonce counts.</summary>
    async Task<Msg> Hello(string host, int port, CancellationToken ct)
    {
        using var ch = await Channel.ConnectAsync(host, port, Me, ct);
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        await ch.Send(new Msg { Protocol = 1, Tag = "hello", Id = Settings.DeviceId, Name = Settings.DeviceName, Port = Settings.EffectivePort, Nonce = nonce }, ct);
        var m = await ch.ReadMsg(5000, ct);
        if (m.Tag != "hello_ok" || m.Nonce != nonce || string.IsNullOrEmpty(m.Id)) throw new ProtocolException("That is not Handoff.");
        if (m.Id != Settings.DeviceId) Hear(m.Id, m.Name, host, port, ch.PeerFingerprint);
        return m;
    }

    // ---- devices ------------------------------------------------------------------------------

    /// <summary>Trusted devices joined with the ones heard or added by hand, by name.</summary>
    public List<DeviceView> Devices()
    {
        var trusted = _db.Devices().ToDictionary(d => d.Id);
        lock (_gate)
        {
            return trusted.Keys.Union(_peers.Keys).Select(id =>
            {
                var d = trusted.GetValueOrDefault(id);
                var p = _peers.GetValueOrDefault(id);
                var changed = d != null && p != null && p.Fp != "" && p.Fp != d.Fingerprint;
                return new DeviceView
                {
                    Id = id, Name = p?.Name is { Length: > 0 } n ? n : d?.Name ?? id,
                    Online = p != null && Fmt.Now - p.Heard < OnlineMs, Verified = d != null && !changed, KeyChanged = changed,
                    AutoAccept = d?.AutoAccept == true, Host = p?.Host ?? d!.Host, Port = p?.Port ?? d!.Port, Manual = p?.Manual ?? d!.Manual,
                };
            }).OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    public DeviceView? Find(string id) => Devices().FirstOrDefault(d => d.Id == id);

    Device? Trusted(string id) => _db.Devices().FirstOrDefault(d => d.Id == id);

    /// <summary>"host" or "host:port": asks whoever answers there, and keeps it when it is Handoff.</summary>
    public async Task<string> AddByAddress(string text)
    {
        if (_run is not { } run) return "Handoff is not active yet, so it cannot reach other PCs.";
        var host = text.Trim();
        var port = new Settings().Port;
        var colon = host.LastIndexOf(':');
        if (colon >= 0 && (!int.TryParse(host[(colon + 1)..], out port) || port is < 1 or > 65535)) host = "";
        else if (colon >= 0) host = host[..colon];
        if (Uri.CheckHostName(host) is not (UriHostNameType.Dns or UriHostNameType.IPv4))
            return "That is not an address. Type an IP address or a host name, and :port after it if the other PC uses another port.";
        try
        {
            var m = await Hello(host, port, run.Token);
            if (m.Id == Settings.DeviceId) return "That address is this PC.";
            lock (_gate)
            {
                _peers[m.Id!].Manual = true;
                Settings.ManualPeers.RemoveAll(x => x.Id == m.Id);
                Settings.ManualPeers.Add(new ManualPeer { Host = host, Port = port, Id = m.Id!, Name = m.Name ?? "" });
                _db.SaveSettings(Settings);
            }
            Bump();
            return $"OK: Found \"{m.Name}\" at {host}:{port}. Verify it before sending anything.";
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
        {
            return $"No PC called \"{host}\" could be found on the network.";
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return $"Nothing answered at {host}:{port}. Check the address, that Handoff is running there, and the port it uses.";
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or ProtocolException)
        {
            return $"Something answered at {host}:{port}, but it is not Handoff.";
        }
    }

    /// <summary>Verifies a device: both screens show the same code and both users confirm; then each trusts the other.</summary>
    public async Task<string> Verify(string id)
    {
        if (_run is not { } run) return "Handoff is not active right now.";
        Peer? p;
        lock (_gate) p = _peers.GetValueOrDefault(id);
        if (p == null || Fmt.Now - p.Heard >= OnlineMs) return "That device is not reachable right now.";
        Channel ch;
        try { ch = await Channel.ConnectAsync(p.Host, p.Port, Me, run.Token); }
        catch (Exception) { return $"\"{p.Name}\" could not be reached."; }
        using (ch)
        {
            try
            {
                var why = await Pair(ch, null, id, p.Name, run.Token);
                return why == "" ? $"OK: \"{p.Name}\" is verified." : why;
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ProtocolException)
            {
                return $"The connection to \"{p.Name}\" dropped before both screens confirmed the code, so it was not verified.";
            }
        }
    }

    /// <summary>
    /// Pairing on an open connection. The initiator (<paramref name="first"/> null) commits to its nonce before it
    /// sees the other's, so neither side can steer the code. Returns "" when both users confirmed and the other
    /// device is now trusted, else why not.
    /// </summary>
    async Task<string> Pair(Channel ch, Msg? first, string id, string name, CancellationToken ct)
    {
        var mine = RandomNumberGenerator.GetBytes(32);
        byte[] theirs;
        if (first == null)
        {
            await ch.Send(new Msg { Protocol = 1, Tag = "pair", Id = Settings.DeviceId, Name = Settings.DeviceName, Port = Settings.EffectivePort, Commit = Convert.ToHexString(SHA256.HashData(mine)) }, ct);
            theirs = Convert.FromHexString((await Expect(ch, "pair_nonce", 30_000, ct)).Nonce ?? "");
            await ch.Send(new Msg { Tag = "pair_reveal", Nonce = Convert.ToHexString(mine) }, ct);
        }
        else
        {
            await ch.Send(new Msg { Tag = "pair_nonce", Nonce = Convert.ToHexString(mine) }, ct);
            theirs = Convert.FromHexString((await Expect(ch, "pair_reveal", 30_000, ct)).Nonce ?? "");
            if (Convert.ToHexString(SHA256.HashData(theirs)) != first.Commit) return "The other PC did not keep to its own answer, so it was not verified.";
        }
        var code = first == null
            ? Identity.VerificationCode(Me.Fingerprint, ch.PeerFingerprint, mine, theirs)
            : Identity.VerificationCode(ch.PeerFingerprint, Me.Fingerprint, theirs, mine);
        var yes = ConfirmCode != null && await ConfirmCode(name, code);
        await ch.Send(new Msg { Tag = "pair_ok", Ok = yes }, ct);
        var other = await Expect(ch, "pair_ok", AnswerMs, ct);
        if (!yes) return $"The code was not confirmed here, so \"{name}\" was not verified.";
        if (!other.Ok) return $"The code was not confirmed on \"{name}\", so it was not verified.";
        Peer? p;
        lock (_gate) p = _peers.GetValueOrDefault(id);
        _db.SaveDevice(new Device
        {
            Id = id, Name = name, Fingerprint = ch.PeerFingerprint, Host = p?.Host ?? ch.Remote.ToString(), Port = p?.Port ?? 0,
            Manual = p?.Manual == true, AutoAccept = Trusted(id)?.AutoAccept == true, Added = Fmt.Now, LastSeen = Fmt.Now,
        });
        if (p != null) p.Fp = ch.PeerFingerprint;
        Bump();
        return "";
    }

    static async Task<Msg> Expect(Channel ch, string tag, int timeoutMs, CancellationToken ct)
    {
        var m = await ch.ReadMsg(timeoutMs, ct);
        return m.Tag == tag ? m : throw new ProtocolException($"Expected {tag}, got {m.Tag}.");
    }

    /// <summary>Drops the trust in a device; one that was never trusted leaves the list.</summary>
    public void Forget(string id)
    {
        var trusted = Trusted(id) != null;
        _db.DeleteDevice(id);
        if (!trusted)
            lock (_gate)
            {
                _peers.Remove(id);
                if (Settings.ManualPeers.RemoveAll(m => m.Id == id) > 0) _db.SaveSettings(Settings);
            }
        Bump();
    }

    public void SetAutoAccept(string id, bool on)
    {
        if (Trusted(id) is not { } d) return;
        d.AutoAccept = on;
        _db.SaveDevice(d);
        Bump();
    }
}
