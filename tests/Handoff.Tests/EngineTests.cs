/*
 * Checks how engines handle peers on loopback: finding each other, seeing renames and stops,
 * reporting listen errors, adding a peer by typed address, and verifying by a confirmed code with
 * its trust, key-change, forget and pause rules. Each Pc points the static Paths at a fresh data
 * folder and starts an engine on a free loopback port. Peers learn of changes with some delay, so
 * the tests poll with Temp.Until rather than asserting at once.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Handoff.Core;

namespace Handoff.Tests;

public class DiscoveryTests
{
    [Fact]
    public async Task EnginesFindEachOtherFollowARenameAndSeeAStop()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Meet(a, b);
        // Find returns null for an unknown id; after Meet the peer must be there, hence the
        // null-forgiving operator.
        var seen = a.E.Find(b.Id)!;
        // Meeting alone gives a peer that is seen but not yet verified.
        Assert.Equal(("Beta", b.E.Settings.Port, "127.0.0.1", false), (seen.Name, seen.Port, seen.Host, seen.Verified));
        Assert.Equal(["127.0.0.1"], a.E.ListeningOn());
        Assert.Equal("", a.E.ListenError);
        // The rename is made only on B; A must pick up the new name by itself.
        b.E.Update(s => s.DeviceName = "Beta 2");
        await Temp.Until(() => a.E.Find(b.Id)?.Name == "Beta 2");
        b.E.Stop();
        await Temp.Until(() => a.E.Find(b.Id)?.Online == false);
        // A stopped engine returns null instead of a transfer when asked to send.
        Assert.Null(b.E.SendText(a.Id, "hi"));
    }

    [Fact]
    public void OutsideLoopbackTheEngineWaitsForTheFirewallIntro()
    {
        // A fresh data folder keeps settings from earlier tests, such as a finished firewall
        // intro, from carrying over.
        Temp.DataDir();
        // With loopback off, Start alone must not bring the engine up; it waits until the firewall
        // intro is marked done.
        Paths.Loopback = false;
        using var db = new Db();
        var e = new Engine(db);
        try
        {
            e.Start();
            Assert.False(e.Running);
            // Setting the flag through Update is enough to start the engine, with no second Start
            // call.
            e.Update(s => s.FirewallIntroDone = true);
            Assert.True(e.Running);
            Assert.Empty(e.ListeningOn());
        }
        finally
        {
            e.Stop();
            // Paths is static and shared by every test, so loopback mode is put back even when an
            // assertion fails.
            Paths.Loopback = true;
        }
    }

    [Fact]
    public async Task APortInUseShowsInListenError()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        // A already holds this port, so B's listener cannot open it, and Update is expected to
        // report that at once in ListenError.
        b.E.Update(s => s.Port = a.E.Settings.Port);
        Assert.Contains($"Port {a.E.Settings.Port} could not be opened", b.E.ListenError);
        Assert.Empty(b.E.ListeningOn());
    }
}

public class AddByAddressTests
{
    [Fact]
    public async Task AddedDeviceIsKeptAcrossRestarts()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        // The spaces around the address must be trimmed, since the add is expected to succeed.
        var said = await a.E.AddByAddress($" 127.0.0.1:{b.E.Settings.Port} ");
        Assert.StartsWith("OK: Found \"Beta\"", said);
        a.E.Stop();
        b.E.Stop();
        // Creating B left the static Paths.DataDir on B's folder, so it is pointed back at A's
        // before a second, never-started engine is built over A's database.
        Paths.DataDir = a.Dir;
        var again = new Engine(a.Db).Find(b.Id)!;
        // That engine finds Beta from stored data alone, flagged as manually added and with its
        // port.
        Assert.Equal(("Beta", true, b.E.Settings.Port), (again.Name, again.Manual, again.Port));
        a.Restart();
        b.Restart();
        await Temp.Until(() => a.E.Find(b.Id)?.Online == true);
    }

    [Fact]
    public async Task WrongAddressesGetASentence()
    {
        using var a = new Pc("Alpha");
        // A port is taken and released straight away, so nothing listens there.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Assert.StartsWith("Nothing answered at 127.0.0.1:" + closedPort, await a.E.AddByAddress("127.0.0.1:" + closedPort));

        var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        // This listener answers with an HTTP reply, so something responds but not as Handoff.
        _ = Task.Run(async () => { using var c = await other.AcceptTcpClientAsync(); await c.GetStream().WriteAsync("HTTP/1.0 200 OK\r\n\r\n"u8.ToArray()); });
        Assert.EndsWith("but it is not Handoff.", await a.E.AddByAddress("127.0.0.1:" + ((IPEndPoint)other.LocalEndpoint).Port));
        other.Stop();

        // Empty, blank, non-numeric port, port above 65535, embedded space and URL inputs are all
        // refused with the same opening sentence.
        foreach (var bad in new[] { "", "  ", "127.0.0.1:notaport", "127.0.0.1:70000", "a b", "http://x/" })
            Assert.StartsWith("That is not an address.", await a.E.AddByAddress(bad));
        Assert.Equal("That address is this PC.", await a.E.AddByAddress("127.0.0.1:" + a.E.Settings.EffectivePort));
        // Adding its own address leaves no device for itself and stores no manual peer.
        Assert.DoesNotContain(a.E.Devices(), d => d.Id == a.Id);
        Assert.Empty(a.E.Settings.ManualPeers);
    }
}

public class VerifyTests
{
    [Fact]
    public async Task BothConfirmAndBothTrustTheRightKey()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        // Each side is shown exactly one code, and both see the same code.
        Assert.Equal(2, a.Codes.Count + b.Codes.Count);
        Assert.Equal(a.Codes.Single(), b.Codes.Single());
        Assert.Matches(@"^\d{3} \d{3}$", a.Codes[0]);
        // Each database now holds the other side's key fingerprint.
        Assert.Equal(b.E.Me.Fingerprint, a.Db.Devices().Single().Fingerprint);
        Assert.Equal(a.E.Me.Fingerprint, b.Db.Devices().Single().Fingerprint);
        Assert.True(a.E.Find(b.Id)!.Verified && b.E.Find(a.Id)!.Verified);
    }

    [Fact]
    public async Task OneSaysNoAndNeitherTrusts()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        // B refuses the code, so A's Verify must fail and neither side may store the other.
        b.SayYes = false;
        await Pc.Meet(a, b);
        Assert.Equal("The code was not confirmed on \"Beta\", so it was not verified.", await a.E.Verify(b.Id));
        // B's confirm callback can run after A already has its answer, so the test waits for it
        // before checking both databases.
        await Temp.Until(() => b.Codes.Count == 1);
        Assert.Empty(a.Db.Devices());
        Assert.Empty(b.Db.Devices());
    }

    [Fact]
    public async Task ANewKeyShowsAsChangedUntilVerifiedAgain()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        b.Restart(newKey: true);
        // After B restarts with a new identity, A must mark it changed and no longer verified.
        await Temp.Until(() => a.E.Find(b.Id) is { KeyChanged: true, Online: true });
        Assert.False(a.E.Find(b.Id)!.Verified);
        // Forget drops A's stored record of B, which lets Verify accept the new fingerprint.
        a.E.Forget(b.Id);
        Assert.Equal("OK: \"Beta\" is verified.", await a.E.Verify(b.Id));
        Assert.Equal(b.E.Me.Fingerprint, a.Db.Devices().Single().Fingerprint);
        Assert.False(a.E.Find(b.Id)!.KeyChanged);
    }

    [Fact]
    public async Task ForgetAutoAcceptAndPausedReceivingAreKept()
    {
        using var a = new Pc("Alpha");
        using var b = new Pc("Beta");
        await Pc.Trust(a, b);
        a.E.SetAutoAccept(b.Id, true);
        // Auto-accept is stored in the database row for the device.
        Assert.True(a.Db.Devices().Single().AutoAccept);
        a.E.Forget(b.Id);
        Assert.Empty(a.Db.Devices());
        // After Forget the stored row is gone but the device is still seen.
        Assert.NotNull(a.E.Find(b.Id));

        b.E.PauseReceiving = true;
        await Task.Delay(2500);
        var t = a.E.SendText(b.Id, "hello")!;
        await Temp.Until(() => t.Finished);
        // With receiving paused, B declines on its own without calling its Offered callback and
        // keeps no transfer.
        Assert.Equal((XferState.Declined, "\"Beta\" is not receiving right now."), (t.State, t.Note));
        Assert.Empty(b.Asked);
        Assert.Empty(b.E.Transfers());
    }
}
