/*
 * Sends files and text between two loopback PCs and checks what lands and what is recorded in
 * history on both sides. It also covers pause and cancel from either end, resuming after a lost
 * connection, and the verification that runs before sending to an unverified peer. The helpers
 * wait up to a minute for a transfer to finish and find B's matching transfer by the shared Xfer
 * id. They write patterned source files and use SendPaused to hold a send before any data moves,
 * so a test can act at a known point.
 */
using System.IO;
using System.Text.Json;
using Handoff.Core;

namespace Handoff.Tests;

public class TransferTests
{
    static async Task<Transfer> Finished(Transfer t)
    {
        // Large files get 60 s instead of the 10 s default.
        await Temp.Until(() => t.Finished, 60_000);
        return t;
    }

    /// <summary>
    /// Both sides' transfers share one Xfer id; Incoming picks B's copy of A's send.
    /// </summary>
    static Transfer Incoming(Pc pc, Transfer sent) => pc.E.Transfers().Single(t => t.Incoming && t.Xfer == sent.Xfer);

    static string Source(string name, int size)
    {
        var file = Path.Combine(Temp.Dir(), name);
        // Each byte is (i * 7 + size) cut to 8 bits, so content depends on position and size; for
        // size 10 the bytes start 10, 17, 24.
        File.WriteAllBytes(file, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + size)).ToArray());
        return file;
    }

    /// <summary>A sends; B's accept callback has A pause first, so nothing moves until the test says.</summary>
    static async Task<(Transfer Out, Transfer In)> SendPaused(Pc a, Pc b, string file)
    {
        Transfer? sent = null;
        // The accept callback pauses A's side and then says yes, so the transfer is accepted but
        // held.
        b.E.Offered = _ => { a.E.Pause(sent!.Xfer, true); return Task.FromResult(true); };
        sent = a.E.SendFiles(b.Id, [file])!;
        // Both the sender and B's incoming copy must show Paused before the test goes on.
        await Temp.Until(() => sent.State == XferState.Paused && b.E.Transfers().Any(t => t.State == XferState.Paused));
        return (sent, Incoming(b, sent));
    }

    [Fact]
    public async Task FilesAndFoldersArriveWholeAndNeverOverwrite()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        var dir = Temp.Dir();
        var one = Source("a.txt", 10);
        // 3 MiB plus 17 bytes gives a size that is not a round number.
        var two = Source("b.bin", 3 * 1024 * 1024 + 17);
        Directory.CreateDirectory(Path.Combine(dir, "photos", "2024"));
        File.Copy(Source("x.jpg", 5000), Path.Combine(dir, "photos", "2024", "x.jpg"));
        // An empty file checks that zero-length entries still arrive.
        File.WriteAllText(Path.Combine(dir, "photos", "y.txt"), "");
        var sent = await Finished(a.E.SendFiles(b.Id, [one, two, Path.Combine(dir, "photos")])!);

        var got = Incoming(b, sent);
        var landed = Path.Combine(b.Received, "Alpha");
        // FilesOk counts the four files, not the folders: a.txt, b.bin, x.jpg and y.txt.
        Assert.Equal((XferState.Done, XferState.Done, 4, 4), (sent.State, got.State, sent.FilesOk, got.FilesOk));
        Assert.Equal(File.ReadAllBytes(two), File.ReadAllBytes(Path.Combine(landed, "b.bin")));
        Assert.Equal(File.ReadAllBytes(one), File.ReadAllBytes(Path.Combine(landed, "a.txt")));
        Assert.Equal(5000, new FileInfo(Path.Combine(landed, "photos", "2024", "x.jpg")).Length);
        Assert.True(File.Exists(Path.Combine(landed, "photos", "y.txt")));
        // 10 + 3145745 + 5000 + 0 = 3150755 bytes.
        var total = 10 + 3 * 1024 * 1024 + 17 + 5000;
        var (outRow, inRow) = (a.Db.History(dir: "out").Single(), b.Db.History(dir: "in").Single());
        Assert.Equal(("Completed", 4, (long)total, "Sent and verified"), (outRow.Result, outRow.Items, outRow.Bytes, outRow.Detail));
        // The outgoing row stores the paths as given, as a JSON list.
        Assert.Equal([one, two, Path.Combine(dir, "photos")], JsonSerializer.Deserialize<List<string>>(outRow.Path));
        // The incoming row stores the landing folder for the sender.
        Assert.Equal(("Completed", 4, (long)total, landed), (inRow.Result, inRow.Items, inRow.Bytes, inRow.Path));

        var again = await Finished(a.E.SendFiles(b.Id, [one])!);
        Assert.Equal(XferState.Done, again.State);
        // A second a.txt gets the next free name, "a (2).txt".
        Assert.Equal(Path.Combine(landed, "a (2).txt"), Incoming(b, again).Landing);
        Assert.Equal(File.ReadAllBytes(one), File.ReadAllBytes(Path.Combine(landed, "a (2).txt")));
        // The newest incoming row points at the single file it delivered.
        Assert.Equal(Path.Combine(landed, "a (2).txt"), b.Db.History(dir: "in")[0].Path);
    }

    [Fact]
    public async Task TextArrivesInTheHistory()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        var sent = await Finished(a.E.SendText(b.Id, "hello\nworld")!);
        Assert.Equal(XferState.Done, sent.State);
        var row = b.Db.History(dir: "in").Single();
        // "hello\nworld" is 11 bytes, and the summary is its first line.
        Assert.Equal(("text", "hello\nworld", 11L, "Completed", "hello"), (row.Kind, row.Text, row.Bytes, row.Result, row.Summary));
        Assert.Equal("Completed", a.Db.History(dir: "out").Single().Result);
    }

    [Fact]
    public async Task AMissingFileFailsAndStillMakesAFullHistoryRow()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Meet(a, b);
        // One real file and one missing path; the missing one fails the whole transfer.
        var failed = await Finished(a.E.SendFiles(b.Id, [Source("one.txt", 5), "/nowhere/gone.txt"])!);
        Assert.Equal((XferState.Failed, "\"/nowhere/gone.txt\" is not there any more."), (failed.State, failed.Note));
        var row = a.Db.History().Single();
        // Even a failed send writes a complete outgoing row, with the failure note as detail.
        Assert.Equal(("out", b.Id, "Beta", "files", "Failed", failed.Note), (row.Dir, row.DeviceId, row.DeviceName, row.Kind, row.Result, row.Detail));
        // The timestamp falls within the last 60000 of Fmt.Now.
        Assert.InRange(row.Ts, Fmt.Now - 60_000, Fmt.Now);
    }

    [Fact]
    public async Task DeclinedOrAcceptedWithoutAsking()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        b.SayYes = false;
        var declined = await Finished(a.E.SendText(b.Id, "no")!);
        Assert.Equal((XferState.Declined, "\"Beta\" declined."), (declined.State, declined.Note));
        Assert.Equal("Declined", b.Db.History(dir: "in").Single().Result);
        // The decline came through B's Offered callback, which was called once.
        Assert.Single(b.Asked);

        b.E.SetAutoAccept(a.Id, true);
        var auto = await Finished(a.E.SendText(b.Id, "yes")!);
        Assert.Equal(XferState.Done, auto.State);
        // With auto-accept on, the second text is taken without calling Offered again.
        Assert.Single(b.Asked);
    }

    [Fact]
    public async Task PausedFromEitherSideThenResumed()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        var file = Source("big.bin", 6 * 1024 * 1024);
        var wall = System.Diagnostics.Stopwatch.StartNew();
        var (sent, got) = await SendPaused(a, b, file);
        // Only A was paused by B's callback.
        Assert.Equal((true, false), (sent.PausedLocal, got.PausedLocal));
        b.E.Pause(got.Xfer, true);
        a.E.Pause(sent.Xfer, false);
        await Task.Delay(500);
        // After B pauses and A resumes, nothing moves for 500 ms, because B's pause still holds.
        Assert.Equal((XferState.Paused, XferState.Paused, 0L), (sent.State, got.State, got.Done));
        b.E.Pause(got.Xfer, false);
        await Finished(got);
        Assert.Equal(XferState.Done, got.State);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(got.Landing));
        // ActiveMs must leave out at least the 500 ms wait, so paused time is not counted as
        // active.
        Assert.True(got.ActiveMs <= wall.ElapsedMilliseconds - 500, "pauses count as active time");
    }

    [Fact]
    public async Task CancelledFromEitherSideLeavesNoPartialFile()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        // The same paused send is cancelled first by A, then by B.
        foreach (var (canceller, other) in new[] { (a, b), (b, a) })
        {
            var (sent, got) = await SendPaused(a, b, Source("c.bin", 3 * 1024 * 1024));
            var partial = Path.Combine(b.Received, "Alpha", "c.bin");
            // The landing file already exists under its final name before any data moves.
            Assert.True(File.Exists(partial));
            var (mine, theirs) = canceller == a ? (sent, got) : (got, sent);
            canceller.E.Cancel(mine.Xfer);
            await Finished(mine);
            await Finished(theirs);
            Assert.Equal((XferState.Cancelled, XferState.Cancelled), (mine.State, theirs.State));
            // The other side is told who cancelled.
            Assert.Equal($"Cancelled on {canceller.E.Settings.DeviceName}.", theirs.Note);
            // Cancelling from either side removes the partial file.
            Assert.False(File.Exists(partial));
            Assert.Equal("Cancelled", other.Db.History()[0].Result);
        }
    }

    [Fact]
    public async Task ALostConnectionResumesWhereTheReceiverStands()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        var file = Source("large.bin", 40 * 1024 * 1024);
        var (sent, got) = await SendPaused(a, b, file);
        a.E.Pause(sent.Xfer, false);
        while (got.Done < 4 * 1024 * 1024) await Task.Delay(1);
        a.E.Pause(sent.Xfer, true);
        await Temp.Until(() => got.State == XferState.Paused);
        // After the pause, in-flight bytes get time to settle before the count is read.
        await Task.Delay(300);
        var held = got.Done;
        Assert.True(held < new FileInfo(file).Length, "the file was already through");

        b.E.Stop();
        // Stopping B's engine drops the connection, and both sides move to Reconnecting.
        await Temp.Until(() => sent.State == XferState.Reconnecting && got.State == XferState.Reconnecting);
        b.E.Start();
        // RetryNow makes A try again at once rather than wait.
        a.E.RetryNow(sent.Xfer);
        await Temp.Until(() => sent.State == XferState.Paused);
        // The resumed send starts from exactly the byte count B held.
        Assert.Equal(held, sent.Done);
        a.E.Pause(sent.Xfer, false);
        await Finished(got);
        Assert.Equal((XferState.Done, XferState.Done), (got.State, (await Finished(sent)).State));
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(got.Landing));
    }

    [Fact]
    public async Task AnUnverifiedDeviceIsVerifiedFirstAndAChangedKeySendsNothing()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Meet(a, b);
        // Sending to a met but unverified peer runs the code confirmation first, then delivers.
        var first = await Finished(a.E.SendText(b.Id, "first")!);
        Assert.Equal(XferState.Done, first.State);
        Assert.Equal(a.Codes.Single(), b.Codes.Single());
        Assert.True(a.E.Find(b.Id)!.Verified);

        b.Restart(newKey: true);
        var refused = await Finished(a.E.SendText(b.Id, "second")!);
        // After B's key changes, the send fails with the key-changed message.
        Assert.Equal((XferState.Failed, new KeyChangedException("Beta").Message), (refused.State, refused.Note));
        // B still has only the first text in its incoming history.
        Assert.Single(b.Db.History(dir: "in"));
    }
}
