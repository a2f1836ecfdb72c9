/*
 * Lets a phone fetch shared files or upload files through its browser, over a minimal HTTP server.
 * ShareToPhone and ReceiveFromPhone build a PhoneShare with a Live beside it, and Link registers
 * it in _links under its token, starts the listener for the first link and schedules the expiry.
 * ServePhone accepts connections and hands each to PhoneRequest, which checks the caller's
 * address, reads the request head, finds the link by the first path segment and picks the page, a
 * file, the zip, an offer or an upload. Downloads run through Taking, uploads through Offer then
 * Upload, and either ends the link through EndShare once every file is through. EndShare stops the
 * listener when the last link leaves; _links and _phone are only changed under _gate.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Handoff.Core;

/// <summary>
/// Phone links: a small plain-HTTP server on PhonePort, up only while a link is live, answering only addresses on
/// an allowed local network. Each link has a long one-time token; a phone's upload goes through the same question
/// as an offer from a PC.
/// </summary>
public sealed partial class Engine
{
    /// <summary>Live links by token, each with the transfer behind it.</summary>
    readonly Dictionary<string, Live> _links = new();
    /// <summary>
    /// The listener, set by Link and cleared by EndShare under _gate, so it is up exactly while
    /// _links is not empty.
    /// </summary>
    TcpListener? _phone;

    /// <summary>
    /// A failed Link leaves Begin uncalled, so a link that never went live writes no history row.
    /// </summary>
    public (PhoneShare p, string error) ShareToPhone(IEnumerable<string> paths)
    {
        var p = new PhoneShare();
        var l = new Live(new Transfer { Xfer = Guid.NewGuid().ToString("N"), DeviceId = "phone", DeviceName = "Phone" }) { Share = p };
        // Collect throws for a path that is neither a file nor a folder; its message goes back as
        // the error and nothing is linked.
        try { Collect(l, paths.ToList()); }
        catch (FileNotFoundException ex) { return (p, ex.Message); }
        // A folder holding no files gives zero items, which is refused here.
        if (l.T.Items.Count == 0) return (p, "There is no file to send in that.");
        p.Files = l.T.Items;
        p.Got = new bool[p.Files.Count];
        var error = Link(l);
        if (error == "") Begin(l, "out", JsonSerializer.Serialize(paths));
        return (p, error);
    }

    /// <summary>
    /// The upload link starts with an empty Transfer; Offer replaces it in _links with the real one
    /// once the phone sends its list.
    /// </summary>
    public (PhoneShare p, string error) ReceiveFromPhone()
    {
        var p = new PhoneShare { Upload = true };
        return (p, Link(new Live(new Transfer()) { Share = p }));
    }

    /// <summary>Live links.</summary>
    public List<PhoneShare> Shares() { lock (_gate) return _links.Values.Select(l => l.Share!).ToList(); }

    /// <summary>Ends a link at once; the server stops with the last one.</summary>
    public void EndShare(PhoneShare p, string why)
    {
        Live? l;
        lock (_gate)
        {
            // Remove fails for a link already ended, so a second call, such as the expiry timer
            // after the phone took every file, does nothing.
            if (!_links.Remove(p.Token, out l)) return;
            p.Finished = true;
            p.Status = why;
            if (_links.Count == 0)
            {
                // Stopping the listener makes its pending accept throw, which ends ServePhone's
                // loop.
                _phone?.Stop();
                _phone = null;
            }
        }
        // Finish runs only when l.Row.Id is above zero. The outcome is Done only when there is at
        // least one file and every one was got; an upload link ended before any offer has an empty
        // Got and counts as Cancelled.
        if (l.Row.Id > 0) Finish(l, p.Got.Length > 0 && p.Got.All(g => g) ? XferState.Done : XferState.Cancelled, why);
        Bump();
    }

    /// <summary>Makes the link live: its address, its expiry, and the server if it is not up yet. "" or why not.</summary>
    string Link(Live l)
    {
        var p = l.Share!;
        if (!Running) return "Handoff is not active right now, so it cannot make a link.";
        // The URL uses the address of the first allowed network.
        if (Networks().FirstOrDefault(n => n.Allowed) is not { } net)
            return "This PC is not on a network that Handoff may use, so a phone could not reach it.";
        var port = Settings.PhonePort;
        lock (_gate)
        {
            if (_phone == null)
            {
                var listener = new TcpListener(Paths.Loopback ? IPAddress.Loopback : IPAddress.Any, port);
                // On failure _phone stays null, so the next Link tries to open the port again.
                try { listener.Start(); }
                catch (SocketException ex) { return $"The phone link's port {port} could not be opened ({ex.Message})."; }
                _phone = listener;
                _ = Task.Run(() => ServePhone(listener));
            }
            p.Url = $"http://{net.Address}:{port}/{p.Token}";
            // Expires is in Fmt units, PhoneMinutes times Fmt.Min, and PhoneRequest also checks it
            // in case a request arrives before the timer fires.
            p.Expires = Fmt.Now + Settings.PhoneMinutes * Fmt.Min;
            _links[p.Token] = l;
        }
        // The timer is not cancelled when the link ends earlier; EndShare then finds no entry and
        // returns.
        _ = Task.Delay(TimeSpan.FromMinutes(Settings.PhoneMinutes)).ContinueWith(_ => EndShare(p, "The time is up: the link has stopped working."));
        Bump();
        return "";
    }

    async Task ServePhone(TcpListener listener)
    {
        // Runs until the listener is stopped.
        while (true)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // stopped
            // Each connection is served on its own task and disposed after one request; any error
            // is only logged.
            _ = Task.Run(async () =>
            {
                using (tcp)
                {
                    try { await PhoneRequest(tcp); }
                    catch (Exception ex) { Log.Write("Phone link: " + ex.Message); }
                }
            });
        }
    }

    /// <summary>Loopback, or an address in the subnet of an allowed network.</summary>
    bool OnLocalNetwork(IPAddress a)
    {
        // An IPv4 client reaching a dual-stack socket arrives as a mapped IPv6 address and is
        // unwrapped so the byte comparison below can match.
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (IPAddress.IsLoopback(a)) return true;
        var allowed = Networks().Where(n => n.Allowed).Select(n => n.Address).ToHashSet();
        var them = a.GetAddressBytes();
        return NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Where(u => allowed.Contains(u.Address.ToString()) && them.Length == 4)
            .Any(u => u.Address.GetAddressBytes().Zip(u.IPv4Mask.GetAddressBytes(), them).All(x => (x.First & x.Second) == (x.Third & x.Second)));
    }

    async Task PhoneRequest(TcpClient tcp)
    {
        var remote = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address;
        // A caller off the allowed networks gets no answer at all; the connection just closes.
        if (!OnLocalNetwork(remote)) return;
        var s = tcp.GetStream();
        // The request line and headers, a byte at a time so that nothing of the body is read ahead.
        var head = new List<byte>();
        // Stops at the blank line that ends the head or at 16384 bytes, whichever comes first.
        while (head.Count < 16384 && !(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            var b = s.ReadByte();
            // The connection ended before the head did.
            if (b < 0) return;
            head.Add((byte)b);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var request = lines[0].Split(' ');
        if (request.Length < 2) return;
        var headers = lines.Skip(1).Where(h => h.Contains(':')).ToDictionary(h => h[..h.IndexOf(':')].Trim().ToLowerInvariant(), h => h[(h.IndexOf(':') + 1)..].Trim());
        var target = request[1].Split('?');
        var parts = target[0].Trim('/').Split('/');
        // A missing or unreadable Content-Length counts as zero.
        var length = headers.TryGetValue("content-length", out var cl) && long.TryParse(cl, out var n) ? n : 0;

        Live? l;
        // The first path segment is the token; an unknown one gives a 404.
        lock (_gate) l = _links.GetValueOrDefault(parts[0]);
        if (l?.Share is not { } p || p.Finished || Fmt.Now > p.Expires)
        {
            // An expired link found here is ended at once.
            if (l?.Share is { } old) EndShare(old, "The time is up: the link has stopped working.");
            await Respond(s, 404, "text/plain", []);
            return;
        }
        var get = request[0] == "GET";
        if (get && parts.Length == 1)
        {
            p.Opened = true;
            var ua = headers.GetValueOrDefault("user-agent", "");
            p.Phone = $"{remote} ({(ua.Contains("iPhone") ? "iPhone" : ua.Contains("iPad") ? "iPad" : ua.Contains("Android") ? "Android" : "a browser")})";
            // The status only says the page is open while nothing is moving and no offer has been
            // made.
            if (p.Busy == 0 && p.T == null) p.Status = $"The page is open on {p.Phone}.";
            Bump();
            await Respond(s, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(p.Upload ? PhonePages.Upload(p, Settings.DeviceName) : PhonePages.Download(p, Settings.DeviceName)));
        }
        else if (get && !p.Upload && parts is [_, "f", var index] && int.TryParse(index, out var i) && i >= 0 && i < p.Files.Count)
        {
            var name = Names.Parts(p.Files[i].Path)[^1];
            await Taking(l, p, $"Sending {name} to the phone…", async () =>
            {
                await using var file = File.OpenRead(l.Sources[i]);
                // The file name goes in the RFC 5987 form so non-ASCII names survive.
                await Respond(s, 200, "application/octet-stream", null, file.Length, $"Content-Disposition: attachment; filename*=UTF-8''{Uri.EscapeDataString(name)}\r\n");
                await file.CopyToAsync(s);
                return [i];
            });
        }
        else if (get && !p.Upload && parts is [_, "zip"] && p.Files.Count > 1)
        {
            await Taking(l, p, "Sending all the files to the phone as one zip file…", async () =>
            {
                // No length up front: the zip is made as it goes, and the end of the connection ends it.
                await Respond(s, 200, "application/zip", null, -1, "Content-Disposition: attachment; filename=\"handoff.zip\"\r\n");
                // leaveOpen keeps the network stream alive when the archive is disposed, which
                // writes its central directory at the end.
                using (var zip = new ZipArchive(s, ZipArchiveMode.Create, leaveOpen: true))
                    for (var k = 0; k < p.Files.Count; k++)
                    {
                        await using var entry = zip.CreateEntry(p.Files[k].Path, CompressionLevel.Fastest).Open();
                        await using var file = File.OpenRead(l.Sources[k]);
                        await file.CopyToAsync(entry);
                    }
                return Enumerable.Range(0, p.Files.Count);
            });
        }
        else if (!get && p.Upload && parts is [_, "offer"] && p.Grant == "" && length is > 0 and < 1_000_000)
            await Offer(s, p, remote, length);
        else if (!get && p.Upload && parts is [_, "up", var index2] && int.TryParse(index2, out var j) && p.Grant != ""
                 && target.Length > 1 && target[1] == "g=" + p.Grant && j >= 0 && j < p.Files.Count && !p.Got[j] && l.T == p.T)
            await Upload(s, l, p, j, length);
        else await Respond(s, 404, "text/plain", []);
    }

    /// <summary>One download: Busy while it runs; the files it covered count as taken once it is through.</summary>
    async Task Taking(Live l, PhoneShare p, string status, Func<Task<IEnumerable<int>>> send)
    {
        // Busy is changed atomically because several requests for one link can run at once.
        Interlocked.Increment(ref p.Busy);
        p.Status = status;
        SetState(l, XferState.Running);
        IEnumerable<int> taken;
        // If the send throws, Busy still drops but no file is marked, and the exception goes up to
        // be logged.
        try { taken = await send(); }
        finally { Interlocked.Decrement(ref p.Busy); }
        foreach (var i in taken)
        {
            // Ended counts each index at most once, so a file downloaded twice is counted once.
            p.Got[i] = true;
            Ended(l, i, true);
            p.Files[i].Sent = p.Files[i].Size;
        }
        l.T.Done = p.Files.Sum(f => f.Sent);
        p.Status = $"{p.Got.Count(g => g)} of {Fmt.Count(p.Files.Count, "file")} taken.";
        Bump();
        if (p.Got.All(g => g)) EndShare(p, "The phone has taken every file. The link has stopped working.");
    }

    /// <summary>The upload page's list of names and sizes, asked like an offer from a PC.</summary>
    async Task Offer(Stream s, PhoneShare p, IPAddress remote, long length)
    {
        // The caller bounds length below 1,000,000; ReadExactlyAsync throws if the body ends
        // early.
        var body = new byte[length];
        await s.ReadExactlyAsync(body);
        List<Item> items;
        // Each element needs a name and a size; names pass through Names.Clean, and anything
        // unreadable gets a 400.
        try { items = JsonNode.Parse(body)!.AsArray().Select(f => new Item { Path = Names.Clean((string)f!["name"]!), Size = (long)f["size"]! }).ToList(); }
        catch (Exception) { await Respond(s, 400, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"The list of files was not readable.\"}")); return; }
        var l = new Live(new Transfer
        {
            Xfer = Guid.NewGuid().ToString("N"), DeviceId = "phone", DeviceName = "Phone", Incoming = true, Items = items, State = XferState.Waiting,
        }) { Share = p };
        l.Root = l.T.Landing = Settings.SubfolderPerSender ? Path.Combine(Settings.Received, "Phone") : Settings.Received;
        l.Land = new string?[items.Count];
        lock (_gate)
        {
            // The link may have ended while the body was being read, and then nothing is
            // registered.
            if (!_links.ContainsKey(p.Token)) return;
            // The new Live replaces the link's entry so that later uploads, and the l.T == p.T
            // check, use this transfer.
            _links[p.Token] = l;
            _live.Insert(0, l);
        }
        p.T = l.T;
        Begin(l, "in", l.Root);
        p.Status = $"The phone wants to send {Fmt.Count(items.Count, "file")}. Answer on this PC.";
        var yes = !PauseReceiving && items.Count > 0 && Offered != null && await Offered(l.T);
        if (!yes)
        {
            // After a decline Grant stays empty, so the same link accepts another offer.
            Finish(l, XferState.Declined, "Declined on this PC.");
            p.Status = "Declined. The phone can offer something else.";
            await Respond(s, 403, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"The PC declined.\"}"));
            return;
        }
        p.Files = items;
        p.Got = new bool[items.Count];
        // 16 random bytes as 32 lowercase hex characters; each upload must carry it in its query.
        p.Grant = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        p.Status = "Accepted. Waiting for the files…";
        SetState(l, XferState.Running);
        Bump();
        await Respond(s, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { grant = p.Grant }));
    }

    /// <summary>One file's body; it lands like any received file, and only a whole one counts.</summary>
    async Task Upload(Stream s, Live l, PhoneShare p, int i, long length)
    {
        var item = l.T.Items[i];
        string path;
        // Names.Land picks a name under Root not already in p.Taken; the lock keeps two concurrent
        // uploads from picking the same one.
        lock (p.Taken) path = l.Land[i] = Names.Land(l.Root, item.Path, p.Taken);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Interlocked.Increment(ref p.Busy);
        p.Status = $"Receiving {item.Path}…";
        l.T.Current = i;
        var buf = new byte[81920];
        try
        {
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                for (long left = length; left > 0;)
                {
                    while (l.T.PausedLocal && !l.T.Finished) await Task.Delay(100);
                    if (l.T.Finished) throw new IOException("The transfer has ended.");
                    // Reads no more than what is left, so nothing past this body is consumed.
                    var n = await s.ReadAsync(buf.AsMemory(0, (int)Math.Min(left, buf.Length)));
                    if (n == 0) throw new IOException("The phone stopped sending.");
                    await file.WriteAsync(buf.AsMemory(0, n));
                    Moved(l, item, n);
                    left -= n;
                }
        }
        catch (IOException)
        {
            // A partial file is removed and the error goes on to be logged.
            File.Delete(path);
            throw;
        }
        finally { Interlocked.Decrement(ref p.Busy); }
        // A file counts as received only once its whole length is written.
        p.Got[i] = true;
        Ended(l, i, true);
        p.Status = $"{p.Got.Count(g => g)} of {Fmt.Count(p.Files.Count, "file")} received.";
        Bump();
        await Respond(s, 200, "application/json", Encoding.UTF8.GetBytes("{}"));
        if (p.Got.All(g => g)) EndShare(p, "Every file has arrived. The link has stopped working.");
    }

    static async Task Respond(Stream s, int code, string type, byte[]? body, long length = 0, string extra = "")
    {
        // Any other code is labelled Not Found.
        var reason = code switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", _ => "Not Found" };
        // A body's own length wins; without one the length argument is used, and a negative one
        // leaves Content-Length out so the closing connection ends the body.
        var size = body != null ? body.Length : length;
        // extra is placed as it is, so it must end with its own CRLF.
        var head = $"HTTP/1.1 {code} {reason}\r\nContent-Type: {type}\r\n{(size >= 0 ? $"Content-Length: {size}\r\n" : "")}Cache-Control: no-store\r\nConnection: close\r\n{extra}\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (body != null) await s.WriteAsync(body);
    }
}
