/*
 * Moves files or text between PCs over a Channel, each transfer kept as a Live in _live. A send
 * runs Send, then RunSend in the background: collect the files, write the history row, connect and
 * verify, offer, wait for an answer, then SendOver, with Reconnect after a lost connection. A
 * receive runs Receive: refuse or ask Offered, accept, then ReceiveOver, waiting on Next for
 * Resume to hand over the sender's new connection when one is lost. Pause and cancel go both ways
 * as messages on the channel. Both ends report progress through Moved and SetState and end through
 * Finish, which saves the row that Begin inserted.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Handoff.Core;

/// <summary>Sending and receiving files and text, with pause, cancel and resume after a lost connection.</summary>
public sealed partial class Engine
{
    /// <summary>
    /// The wait between reconnect tries, cut short by RetryNow.
    /// </summary>
    const int RetryMs = 3000;
    /// <summary>How long the sender keeps trying to get a lost connection back before the transfer is Interrupted.</summary>
    const long GiveUpMs = 2 * Fmt.Min;
    /// <summary>
    /// How long the sender waits for an answer to its offer.
    /// </summary>
    const int OfferMs = 5 * 60 * 1000;

    /// <summary>Answers an offer (from a PC or a phone): true accepts it. Without it every offer is declined.</summary>
    public Func<Transfer, Task<bool>>? Offered { get; set; }

    /// <summary>
    /// Newest first, guarded by _gate; finished transfers stay until ClearFinished.
    /// </summary>
    readonly List<Live> _live = new();

    /// <summary>A transfer and what the engine keeps beside it.</summary>
    sealed class Live(Transfer t)
    {
        public readonly Transfer T = t;
        /// <summary>
        /// Replaced by Begin with the row it saves.
        /// </summary>
        public HistoryRow Row = new();
        /// <summary>
        /// The current connection, replaced after a reconnect.
        /// </summary>
        public Channel? Ch;
        public readonly CancellationTokenSource Cts = new();
        /// <summary>
        /// Set only when the other side cancels; empty means cancelled here.
        /// </summary>
        public string CancelledBy = "";
        /// <summary>Sender: the file behind each item.</summary>
        public readonly List<string> Sources = new();
        /// <summary>Receiver: where each item lands, once it has started.</summary>
        public string?[] Land = [];
        /// <summary>Per item: its end was checked (receiver) or acknowledged (sender).</summary>
        public bool[] Ended = [];
        public string Root = "";
        /// <summary>
        /// Landing names already chosen, compared without case, so Names.Land gives no two items
        /// one file.
        /// </summary>
        public readonly HashSet<string> Taken = new(StringComparer.OrdinalIgnoreCase);
        public bool PausedRemote;
        public readonly Stopwatch Active = new();
        /// <summary>
        /// The time and bytes done at the last speed sample.
        /// </summary>
        public long SampleAt, SampleDone;
        /// <summary>
        /// A new one is made for each wait in Reconnect, so a RetryNow only shortens the wait it
        /// lands on.
        /// </summary>
        public TaskCompletionSource Retry = new();
        /// <summary>Receiver: the connection the sender comes back on.</summary>
        public TaskCompletionSource<Channel> Next = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set for a phone link, whose ending goes through EndShare.
        /// </summary>
        public PhoneShare? Share;
    }

    /// <summary>
    /// A copy taken under the lock, safe to walk outside it.
    /// </summary>
    List<Live> Lives() { lock (_gate) return _live.ToList(); }
    /// <summary>
    /// Null for an unknown id or one cleared by ClearFinished.
    /// </summary>
    Live? Get(string xfer) { lock (_gate) return _live.FirstOrDefault(l => l.T.Xfer == xfer); }

    /// <summary>Live and finished transfers, newest first, until ClearFinished.</summary>
    public List<Transfer> Transfers() { lock (_gate) return _live.Select(l => l.T).ToList(); }

    public void ClearFinished()
    {
        lock (_gate) _live.RemoveAll(l => l.T.Finished);
        Bump();
    }

    public List<HistoryRow> History(string? dir) => _db.History(dir: dir);

    /// <summary>Files and folders (with their relative paths); null when the engine is not running.</summary>
    public Transfer? SendFiles(string id, IEnumerable<string> paths) => Send(id, "files", paths.ToList(), "");

    public Transfer? SendText(string id, string text) => Send(id, "text", [], text);

    /// <summary>
    /// Returns the transfer at once; the work goes on in the background.
    /// </summary>
    Transfer? Send(string id, string kind, List<string> paths, string text)
    {
        if (!Running) return null;
        var l = new Live(new Transfer { Xfer = Guid.NewGuid().ToString("N"), DeviceId = id, DeviceName = Find(id)?.Name ?? id, Kind = kind, Text = text });
        lock (_gate) _live.Insert(0, l);
        Bump();
        _ = Task.Run(() => RunSend(l, paths));
        return l.T;
    }

    public void Pause(string xfer, bool on)
    {
        if (Get(xfer) is not { } l || l.T.Finished) return;
        // Only the local flag changes; the other side keeps its own as PausedRemote.
        l.T.PausedLocal = on;
        Paused(l);
        _ = Tell(l, new Msg { Tag = "pause", Ok = on });
    }

    /// <summary>Stops a transfer; the other side is told.</summary>
    public void Cancel(string xfer)
    {
        if (Get(xfer) is not { } l || l.T.Finished) return;
        // A phone link's transfer ends through its link.
        if (l.Share != null) { EndShare(l.Share, "Cancelled here."); return; }
        _ = Task.Run(async () =>
        {
            // The cancel message goes out before the token is cancelled, because Tell sends with
            // that same token and would be cut off; after 2 seconds it is cancelled anyway.
            try { await Tell(l, new Msg { Tag = "cancel" }).WaitAsync(TimeSpan.FromSeconds(2)); } catch (TimeoutException) { }
            l.Cts.Cancel();
        });
    }

    /// <summary>The sender tries to reconnect at once instead of waiting for the next try.</summary>
    public void RetryNow(string xfer) => Get(xfer)?.Retry.TrySetResult();

    static async Task Tell(Live l, Msg m)
    {
        // No channel means nothing is sent.
        try { if (l.Ch is { } ch) await ch.Send(m, l.Cts.Token); }
        catch (Exception) { } // the connection is gone; the other side finds out by itself
    }

    // ---- sending --------------------------------------------------------------------------------

    async Task RunSend(Live l, List<string> paths)
    {
        var t = l.T;
        var ct = l.Cts.Token;
        try
        {
            // Begin is in finally so a history row exists even when Collect throws for a missing
            // path; the catch below then finishes it.
            try { if (t.Kind == "files") Collect(l, paths); }
            finally { Begin(l, "out", t.Kind == "files" ? JsonSerializer.Serialize(paths) : ""); }
            // A peer that is not receiving is refused before any connection.
            lock (_gate) if (_pausedPeers.Contains(t.DeviceId)) throw new DeclinedException($"\"{t.DeviceName}\" is not receiving right now.");
            var ch = l.Ch = await Connect(l, first: true);
            t.State = XferState.Waiting;
            Bump();
            await ch.Send(new Msg
            {
                Protocol = 1, Tag = "offer", Id = Settings.DeviceId, Name = Settings.DeviceName, Port = Settings.EffectivePort,
                Xfer = t.Xfer, Kind = t.Kind, Text = t.Kind == "text" ? t.Text : null, Items = t.Items, Total = t.Total,
            }, ct);
            var answer = await ch.ReadMsg(OfferMs, ct);
            if (answer.Tag == "decline") throw new DeclinedException(answer.Reason ?? $"\"{t.DeviceName}\" declined.");
            // A cancel while the offer is open cancels the token, so the next line throws and the
            // transfer ends as Cancelled.
            if (answer.Tag == "cancel")
            {
                CancelledThere(l);
                ct.ThrowIfCancellationRequested();
            }
            if (answer.Tag != "accept") throw new ProtocolException("The other PC gave no answer.");
            List<ResumePoint>? from = null;
            // Text rides in the offer itself, so a text transfer is done once accepted.
            while (t.Kind == "files")
            {
                // Only connection errors while not cancelled lead to a reconnect; Reconnect's
                // TimeoutException ends the transfer as Failed with the result Interrupted.
                try { await SendOver(l, ch, from); break; }
                catch (Exception ex) when (!ct.IsCancellationRequested && ex is IOException or SocketException or ObjectDisposedException)
                {
                    ch.Abort();
                    (ch, from) = await Reconnect(l);
                }
            }
            Finish(l, XferState.Done, "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Finish(l, XferState.Cancelled, Cancelled(l)); }
        catch (DeclinedException ex) { Finish(l, XferState.Declined, ex.Message); }
        catch (TimeoutException ex) { Finish(l, XferState.Failed, ex.Message, "Interrupted"); }
        catch (Exception ex) { Finish(l, XferState.Failed, ex.Message); }
        finally { l.Ch?.Dispose(); }
    }

    static void Collect(Live l, List<string> paths)
    {
        foreach (var path in paths)
        {
            // Trailing separators are trimmed so that GetFileName of a folder gives its own name.
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            if (File.Exists(full)) Add(full, Path.GetFileName(full));
            else if (Directory.Exists(full))
                foreach (var f in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                    Add(f, Path.GetFileName(full) + "/" + Path.GetRelativePath(full, f).Replace('\\', '/'));
            else throw new FileNotFoundException($"\"{path}\" is not there any more.");
        }
        void Add(string file, string relative)
        {
            l.Sources.Add(file);
            // Size is read once, here.
            l.T.Items.Add(new Item { Path = relative, Size = new FileInfo(file).Length });
        }
    }

    /// <summary>Connects to the device; a trusted one must show the key it was verified with, another is verified first.</summary>
    async Task<Channel> Connect(Live l, bool first)
    {
        var t = l.T;
        if (first) t.State = XferState.Connecting;
        Peer? p;
        lock (_gate) p = _peers.GetValueOrDefault(t.DeviceId);
        var d = Trusted(t.DeviceId);
        // A discovered peer's host and port are used before those stored for the trusted device.
        var (host, port) = p != null ? (p.Host, p.Port) : d != null ? (d.Host, d.Port) : throw new IOException("That device is not known here.");
        Channel ch;
        // Socket failures, and cancellations not made here, become IOException, which the retry
        // loops treat as a lost connection.
        try { ch = await Channel.ConnectAsync(host, port, Me, l.Cts.Token); }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException && !l.Cts.IsCancellationRequested)
        {
            throw new IOException($"\"{t.DeviceName}\" could not be reached.", ex);
        }
        try
        {
            if (first) t.State = XferState.Verifying;
            // A trusted device showing another key is refused.
            if (d != null && ch.PeerFingerprint != d.Fingerprint) throw new KeyChangedException(t.DeviceName);
            if (d == null)
            {
                // An unknown device is paired only on the first connect; on a reconnect it is
                // refused.
                var why = first ? await Pair(ch, null, t.DeviceId, t.DeviceName, l.Cts.Token) : $"\"{t.DeviceName}\" is no longer verified.";
                if (why != "") throw new InvalidOperationException(why);
            }
            return ch;
        }
        catch
        {
            // The channel is disposed on any failure after it opened.
            ch.Dispose();
            throw;
        }
    }

    async Task SendOver(Live l, Channel ch, List<ResumePoint>? from)
    {
        var t = l.T;
        var ct = l.Cts.Token;
        // Completes when the receiver says done, or fails with the reader's error.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Reads the receiver's messages while the loop below sends, and stops once done completes.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!done.Task.IsCompleted)
                {
                    var m = await ch.ReadMsg(Timeout.Infinite, ct);
                    if (m.Tag == "pause") { l.PausedRemote = m.Ok; Paused(l); }
                    else if (m.Tag == "cancel") CancelledThere(l);
                    else if (m.Tag == "got" && m.Idx >= 0 && m.Idx < t.Items.Count) Ended(l, m.Idx, m.Ok);
                    else if (m.Tag == "done") done.TrySetResult();
                }
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
                // Aborting makes the sending loop's next write fail, so the retry in RunSend takes
                // over.
                ch.Abort();
            }
        });

        SetState(l, XferState.Running);
        // Files the receiver already verified count as acknowledged; Ended ignores any counted
        // before.
        foreach (var p in from ?? [])
            if (p.Done && p.Idx >= 0 && p.Idx < t.Items.Count) Ended(l, p.Idx, true);
        // Room for the frame header in front of each chunk, so SendData can send it without
        // copying.
        var buf = new byte[Channel.Header + Channel.Chunk];
        for (var i = 0; i < t.Items.Count; i++)
        {
            var item = t.Items[i];
            // Acknowledged files are not sent again.
            if (l.Ended[i]) { item.Sent = item.Size; continue; }
            // The receiver said how much of this file it holds: the rest is sent, and the hash covers the whole.
            var offset = from?.FirstOrDefault(p => p.Idx == i)?.Offset ?? 0;
            item.Sent = offset;
            t.Done = t.Items.Sum(x => x.Sent);
            t.Current = i;
            FileStream fs;
            // An unreadable file is reported with an error in file_end and skipped; the receiver
            // counts it as failed.
            try { fs = File.OpenRead(l.Sources[i]); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                await ch.Send(new Msg { Tag = "file_end", Idx = i, Error = ex.Message }, ct);
                continue;
            }
            using (fs)
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Hashes the first offset bytes of the local file without sending them, so the
                // final hash covers the whole file.
                for (long left = offset, n; left > 0 && (n = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(left, buf.Length)), ct)) > 0; left -= n)
                    hash.AppendData(buf, 0, (int)n);
                await ch.Send(new Msg { Tag = "file", Idx = i, Offset = offset }, ct);
                while (true)
                {
                    while (t.PausedLocal || l.PausedRemote)
                    {
                        // If the reader has failed while paused, awaiting done rethrows its error
                        // instead of waiting on.
                        if (done.Task.IsCompleted) await done.Task;
                        await Task.Delay(100, ct);
                    }
                    var read = await fs.ReadAsync(buf.AsMemory(Channel.Header, Channel.Chunk), ct);
                    if (read == 0) break;
                    hash.AppendData(buf, Channel.Header, read);
                    await ch.SendData(buf, read, ct);
                    Moved(l, item, read);
                }
                // Uppercase hex, the same form as Sha256 on the receiving side.
                await ch.Send(new Msg { Tag = "file_end", Idx = i, Hash = Convert.ToHexString(hash.GetHashAndReset()) }, ct);
            }
        }
        await ch.Send(new Msg { Tag = "end" }, ct);
        // Waits for the receiver's done, which comes after all its got messages.
        await done.Task;
    }

    /// <summary>Gets a lost connection back: the receiver answers with how far each file got.</summary>
    async Task<(Channel, List<ResumePoint>)> Reconnect(Live l)
    {
        var t = l.T;
        var ct = l.Cts.Token;
        Lost(l, "The connection was lost. Trying again…");
        // The deadline runs from the moment of loss, GiveUpMs later.
        var until = Fmt.Now + GiveUpMs;
        while (true)
        {
            // While the engine is not running it only waits for the deadline.
            if (Running)
            {
                try
                {
                    var ch = await Connect(l, first: false);
                    await ch.Send(new Msg { Protocol = 1, Tag = "resume", Id = Settings.DeviceId, Name = Settings.DeviceName, Port = Settings.EffectivePort, Xfer = t.Xfer }, ct);
                    var m = await ch.ReadMsg(10_000, ct);
                    if (m.Tag != "resume_ok")
                    {
                        ch.Dispose();
                        // A refusal is thrown as TimeoutException, which the filter below lets
                        // through, so the transfer ends as Interrupted without further tries.
                        throw new TimeoutException(m.Reason ?? "The other PC no longer has this transfer.");
                    }
                    l.Ch = ch;
                    t.Note = "";
                    // The receiver's new loop is told again that this side is paused.
                    if (t.PausedLocal) await ch.Send(new Msg { Tag = "pause", Ok = true }, ct);
                    return (ch, m.Resume ?? []);
                }
                catch (Exception ex) when (ex is not TimeoutException && !ct.IsCancellationRequested) { Log.Write("Reconnecting: " + ex.Message); }
            }
            if (Fmt.Now > until) throw new TimeoutException($"The connection to \"{t.DeviceName}\" was lost and did not come back.");
            l.Retry = new TaskCompletionSource();
            // Waits RetryMs, or less if RetryNow completes Retry.
            await Task.WhenAny(Task.Delay(RetryMs, ct), l.Retry.Task);
            ct.ThrowIfCancellationRequested();
        }
    }

    // ---- receiving ------------------------------------------------------------------------------

    async Task Receive(Channel ch, Msg m)
    {
        // The sender's Xfer is kept so that its resume can find this transfer.
        var l = new Live(new Transfer
        {
            Xfer = m.Xfer ?? Guid.NewGuid().ToString("N"), DeviceId = m.Id!, DeviceName = m.Name ?? "Another PC", Incoming = true,
            Kind = m.Kind == "text" ? "text" : "files", Text = m.Text ?? "", Items = m.Items ?? [], State = XferState.Waiting,
        });
        var t = l.T;
        var ct = l.Cts.Token;
        l.Ch = ch;
        // With SubfolderPerSender, the subfolder is named after the cleaned sender name.
        l.Root = t.Landing = Settings.SubfolderPerSender ? Path.Combine(Settings.Received, Names.Clean(t.DeviceName)) : Settings.Received;
        lock (_gate) _live.Insert(0, l);
        Begin(l, "in", t.Kind == "files" ? l.Root : "");
        try
        {
            var d = Trusted(t.DeviceId);
            // Reasons in order: an unverified device, a changed key, receiving paused.
            var refuse = d == null ? "This PC takes nothing from a device that it has not verified."
                : d.Fingerprint != ch.PeerFingerprint ? "This PC knows another key for yours: verify it again first."
                : PauseReceiving ? $"\"{Settings.DeviceName}\" is not receiving right now." : null;
            // Read on while the user decides: the sender may cancel meanwhile.
            var next = ch.ReadMsg(Timeout.Infinite, ct);
            // AutoAccept devices are not asked.
            if (refuse == null && !d!.AutoAccept)
            {
                // Without an Offered handler the offer is declined.
                var ask = Offered?.Invoke(t) ?? Task.FromResult(false);
                await Task.WhenAny(ask, next);
                if (!ask.IsCompleted)
                {
                    // The sender spoke before the answer came; only a cancel is expected then.
                    if ((await next).Tag != "cancel") throw new ProtocolException("The other PC sent something unexpected.");
                    CancelledThere(l);
                    ct.ThrowIfCancellationRequested();
                }
                if (!await ask) refuse = $"\"{Settings.DeviceName}\" declined.";
            }
            if (refuse != null)
            {
                await ch.Send(new Msg { Tag = "decline", Reason = refuse }, ct);
                Finish(l, XferState.Declined, refuse);
                return;
            }
            await ch.Send(new Msg { Tag = "accept" }, ct);
            l.Land = new string?[t.Items.Count];
            // The read started above may already hold the first file message, so it is handed to
            // ReceiveOver.
            Task<Msg>? first = next;
            while (t.Kind == "files")
            {
                try { await ReceiveOver(l, ch, first); break; }
                catch (Exception ex) when (!ct.IsCancellationRequested && ex is IOException or SocketException or ObjectDisposedException)
                {
                    ch.Abort();
                    Lost(l, "The connection was lost. Waiting for the other PC to come back…");
                    // Waits longer than the sender's give-up time for Resume to hand over a new
                    // connection.
                    try { ch = l.Ch = await l.Next.Task.WaitAsync(TimeSpan.FromMilliseconds(GiveUpMs + 30_000), ct); }
                    catch (TimeoutException) { throw new TimeoutException($"The connection to \"{t.DeviceName}\" was lost and did not come back."); }
                    // A fresh source for the next loss.
                    l.Next = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The pending read belonged to the old connection.
                    first = null;
                    t.Note = "";
                    // Each item done, or with bytes on disk, is reported: an item stopped after
                    // 1,048,576 bytes gives Offset 1048576, and the sender sends from there. Items
                    // not started are left out and sent whole.
                    var points = Enumerable.Range(0, t.Items.Count)
                        .Select(i => new ResumePoint { Idx = i, Done = l.Ended[i], Offset = l.Land[i] is { } f && File.Exists(f) ? new FileInfo(f).Length : 0 })
                        .Where(p => p.Done || p.Offset > 0).ToList();
                    await ch.Send(new Msg { Tag = "resume_ok", Resume = points }, ct);
                    if (t.PausedLocal) await ch.Send(new Msg { Tag = "pause", Ok = true }, ct);
                }
            }
            Finish(l, XferState.Done, "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Finish(l, XferState.Cancelled, Cancelled(l)); }
        catch (TimeoutException ex) { Finish(l, XferState.Failed, ex.Message, "Interrupted"); }
        catch (Exception ex) { Finish(l, XferState.Failed, ex.Message); }
        finally { l.Ch?.Dispose(); }
    }

    async Task ReceiveOver(Live l, Channel ch, Task<Msg>? first)
    {
        var t = l.T;
        var ct = l.Cts.Token;
        SetState(l, XferState.Running);
        var buf = new byte[Channel.Chunk];
        FileStream? fs = null;
        Item? item = null;
        try
        {
            while (true)
            {
                // The handed-over message is taken as a message frame.
                var f = first != null ? new Frame(await first, 0) : await ch.Read(buf, ct);
                first = null;
                if (f.Msg is not { } m)
                {
                    // Data must follow a file message.
                    if (fs == null || item == null) throw new ProtocolException("File data arrived outside a file.");
                    await fs.WriteAsync(buf.AsMemory(0, f.Data), ct);
                    Moved(l, item, f.Data);
                    continue;
                }
                if (m.Tag is "file" or "file_end" && (m.Idx < 0 || m.Idx >= t.Items.Count)) throw new ProtocolException("A file number was out of range.");
                switch (m.Tag)
                {
                    case "file":
                        item = t.Items[m.Idx];
                        // The landing path is chosen once per item and kept, so a resumed file
                        // continues in the same place.
                        var path = l.Land[m.Idx] ??= Names.Land(l.Root, item.Path, l.Taken);
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
                        // Cuts the file to the offset the sender resumes from; an offset of zero
                        // empties any earlier try.
                        fs.SetLength(m.Offset);
                        fs.Position = m.Offset;
                        item.Sent = m.Offset;
                        t.Done = t.Items.Sum(x => x.Sent);
                        t.Current = m.Idx;
                        break;
                    case "file_end":
                        fs?.Dispose();
                        fs = null;
                        item = null;
                        // Intact only with no error, a landing path and an equal SHA-256 of the
                        // whole file; an item sent only as an error has no path and fails.
                        var ok = m.Error == null && l.Land[m.Idx] is { } landed && Sha256(landed) == m.Hash;
                        Ended(l, m.Idx, ok);
                        await ch.Send(new Msg { Tag = "got", Idx = m.Idx, Ok = ok }, ct);
                        break;
                    case "end":
                        await ch.Send(new Msg { Tag = "done" }, ct);
                        return;
                    case "pause":
                        l.PausedRemote = m.Ok;
                        Paused(l);
                        break;
                    case "cancel":
                        CancelledThere(l);
                        // CancelledThere cancelled the token, so this throws.
                        ct.ThrowIfCancellationRequested();
                        break;
                }
            }
        }
        finally { fs?.Dispose(); }
    }

    /// <summary>The sender comes back after a lost connection: the waiting transfer takes the new connection.</summary>
    bool Resume(Channel ch, Msg m)
    {
        var l = Get(m.Xfer ?? "");
        // Refuses an unknown, outgoing or finished transfer, another device, or a key not matching
        // the trusted one.
        if (l == null || !l.T.Incoming || l.T.Finished || l.T.DeviceId != m.Id || Trusted(m.Id!)?.Fingerprint != ch.PeerFingerprint)
        {
            // Waits up to 2 seconds for the refusal to go out.
            ch.Send(new Msg { Tag = "resume_no", Reason = "The other PC no longer has this transfer." }).Wait(2000);
            return false;
        }
        var old = l.Ch;
        // The result is set before the old channel is aborted, so a ReceiveOver still reading the
        // old one fails and then finds the new connection waiting.
        l.Next.TrySetResult(ch);
        old?.Abort();
        return true;
    }

    static string Sha256(string file)
    {
        using var s = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    // ---- progress and outcome ---------------------------------------------------------------------

    /// <summary>A transfer's history row, inserted as it starts. It says Interrupted until the outcome is saved,
    /// which is what it was if the program never got there.</summary>
    void Begin(Live l, string dir, string path)
    {
        var t = l.T;
        t.FileCount = t.Items.Count;
        t.Total = t.Items.Sum(i => i.Size);
        // The first part of each item's path, without repeats.
        var tops = t.Items.Select(i => Names.Parts(i.Path).FirstOrDefault() ?? "").Distinct().ToList();
        var line = t.Text.Trim().Split('\n')[0].Trim();
        // A text's first line is cut to 80 characters; files give the one top name, or e.g.
        // Photos/a.jpg, Photos/b.jpg and notes.txt give Photos and 1 more.
        t.Summary = t.Kind == "text" ? (line.Length > 80 ? line[..80] + "…" : line)
            : tops.Count == 1 ? tops[0] : tops.Count > 1 ? $"{tops[0]} and {tops.Count - 1} more" : "Nothing";
        // Sized here from Items, so Begin must come before any Ended call.
        l.Ended = new bool[t.Items.Count];
        l.Row = new HistoryRow
        {
            Xfer = t.Xfer, Ts = Fmt.Now, Dir = dir, DeviceId = t.DeviceId, DeviceName = t.DeviceName, Kind = t.Kind, Items = t.FileCount,
            Summary = t.Summary, Bytes = t.Kind == "text" ? t.Text.Length : t.Total, Result = "Interrupted", Path = path, Text = t.Kind == "text" ? t.Text : "",
        };
        _db.SaveHistory(l.Row);
        Bump();
    }

    static void Ended(Live l, int i, bool ok)
    {
        // Each item counts at most once, so a repeated got or resume point changes no counter.
        if (l.Ended[i]) return;
        l.Ended[i] = true;
        if (ok) l.T.FilesOk++;
        else l.T.FilesFailed++;
    }

    /// <summary>The other side cancelled: the transfer stops, and says where it was cancelled.</summary>
    static void CancelledThere(Live l)
    {
        l.CancelledBy = l.T.DeviceName;
        l.Cts.Cancel();
    }

    static string Cancelled(Live l) => l.CancelledBy == "" ? "" : $"Cancelled on {l.CancelledBy}.";

    /// <summary>Running, or Paused while either side holds it; the clock of active time runs only while Running.</summary>
    static void SetState(Live l, XferState state)
    {
        var t = l.T;
        // A finished transfer keeps its final state.
        if (t.Finished) return;
        // Running becomes Paused while either side holds it.
        if (state == XferState.Running && (t.PausedLocal || l.PausedRemote)) state = XferState.Paused;
        t.State = state;
        if (state == XferState.Running) l.Active.Start();
        else l.Active.Stop();
        t.ActiveMs = l.Active.ElapsedMilliseconds;
    }

    void Paused(Live l)
    {
        // Only a transfer already moving changes state; otherwise the flag waits for the next
        // SetState to Running.
        if (l.T.State is XferState.Running or XferState.Paused) SetState(l, XferState.Running);
        Bump();
    }

    void Lost(Live l, string note)
    {
        SetState(l, XferState.Reconnecting);
        l.T.Note = note;
        l.T.Speed = 0;
        // -1 means no estimate.
        l.T.EtaMs = -1;
        Bump();
    }

    static void Moved(Live l, Item item, int n)
    {
        var t = l.T;
        item.Sent += n;
        t.Done += n;
        t.ActiveMs = l.Active.ElapsedMilliseconds;
        var now = Fmt.Now;
        // Speed and ETA are sampled at most every 500 ms; the first sample only sets a baseline.
        if (now - l.SampleAt < 500) return;
        if (l.SampleAt > 0)
        {
            // With SampleAt in milliseconds: 5,000,000 more bytes over 500 ms give 10,000,000 per
            // second, and 20,000,000 bytes left then give an ETA of 2000 ms.
            t.Speed = (t.Done - l.SampleDone) * 1000.0 / (now - l.SampleAt);
            t.EtaMs = t.Speed > 0 ? (long)((t.Total - t.Done) * 1000 / t.Speed) : -1;
        }
        (l.SampleAt, l.SampleDone) = (now, t.Done);
    }

    /// <summary>Ends a transfer once: its state, the files it leaves, and its history row.</summary>
    void Finish(Live l, XferState state, string note, string? result = null)
    {
        var t = l.T;
        // The lock lets only one of two racing calls, such as a cancel and a failure, finish the
        // transfer.
        lock (l)
        {
            if (t.Finished) return;
            SetState(l, state);
        }
        (t.Current, t.Speed, t.EtaMs) = (-1, 0, -1);
        if (state == XferState.Done && t.FilesFailed > 0) note = $"{Fmt.Count(t.FilesFailed, "file")} did not arrive intact.";
        t.Note = note;
        if (t.Incoming && t.Kind == "files")
        {
            // A half-received file is not left behind.
            for (var i = 0; i < l.Land.Length; i++)
                if (l.Land[i] is { } f && !l.Ended[i]) try { File.Delete(f); } catch (IOException) { }
            // For one file the landing is the file itself.
            if (t.FileCount == 1 && l.Land.FirstOrDefault() is { } one) t.Landing = one;
            l.Row.Path = t.Landing;
        }
        // An explicit result, such as Interrupted, overrides the one from the state.
        l.Row.Result = result ?? state switch
        {
            XferState.Done => t.FilesFailed > 0 ? "Completed with errors" : "Completed",
            XferState.Declined => "Declined",
            XferState.Cancelled => "Cancelled",
            _ => "Failed",
        };
        // A clean file transfer gets a verified note instead of an empty one.
        l.Row.Detail = note != "" || state != XferState.Done || t.Kind == "text" ? note : t.Incoming ? "Received and verified" : "Sent and verified";
        l.Row.Bytes = t.Kind == "text" ? t.Text.Length : t.Done;
        l.Row.Ms = t.ActiveMs;
        _db.SaveHistory(l.Row);
        Bump();
    }
}
