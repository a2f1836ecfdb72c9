using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Handoff.Core;

namespace Handoff.Tests;

public class DbTests
{
    [Fact]
    public void SettingsRoundTripAndFallBackToDefaults()
    {
        Temp.DataDir();
        using var db = new Db();
        Assert.Equal(53530, db.LoadSettings().Port);
        db.SaveSettings(new Settings { DeviceName = "Desk", Port = 6000, AllowedNetworks = [new AllowedNetwork { Id = "home" }] });
        var s = db.LoadSettings();
        Assert.Equal(("Desk", 6000, "home"), (s.DeviceName, s.Port, s.AllowedNetworks[0].Id));
        db.SetState("settings", "not settings");
        Assert.Equal("", db.LoadSettings().DeviceName);
    }

    [Fact]
    public void DeviceKeepsItsFirstAddedTime()
    {
        Temp.DataDir();
        using var db = new Db();
        db.SaveDevice(new Device { Id = "b", Name = "beta", Fingerprint = "f1", Added = 100 });
        db.SaveDevice(new Device { Id = "a", Name = "Alpha", Fingerprint = "f0", Added = 50 });
        db.SaveDevice(new Device { Id = "b", Name = "beta", Fingerprint = "f2", Added = 900, AutoAccept = true });
        var list = db.Devices();
        Assert.Equal(["Alpha", "beta"], list.Select(d => d.Name));
        Assert.Equal((100L, "f2", true), (list[1].Added, list[1].Fingerprint, list[1].AutoAccept));
        db.DeleteDevice("a");
        Assert.Single(db.Devices());
    }

    [Fact]
    public void HistoryIsInsertedThenCompletedNewestFirstAndFiltered()
    {
        Temp.DataDir();
        using var db = new Db();
        var first = new HistoryRow { Xfer = "x1", Ts = 10, Dir = "out", Kind = "files", Summary = "a.txt", Result = "Running" };
        db.SaveHistory(first);
        db.SaveHistory(new HistoryRow { Xfer = "x2", Ts = 20, Dir = "in", Kind = "text", Text = "hi", Result = "Completed" });
        first.Result = "Completed"; first.Bytes = 2000; first.Ms = 1000;
        db.SaveHistory(first);
        var all = db.History();
        Assert.Equal(["x2", "x1"], all.Select(h => h.Xfer));
        Assert.Equal(("Completed", 2000L, 2000.0), (all[1].Result, all[1].Bytes, all[1].Speed));
        Assert.Equal("hi", Assert.Single(db.History(dir: "in")).Text);
        db.ClearHistory();
        Assert.Empty(db.History());
    }
}

public class ExportTests
{
    [Fact]
    public void CsvQuotesAndDefusesFormulas()
    {
        var file = Path.Combine(Temp.Dir(), "h.csv");
        var n = Export.History(file, [
            new HistoryRow { Ts = 0, Dir = "in", DeviceName = "=cmd", Kind = "files", Items = 1, Summary = "a, \"b\"", Bytes = 1536, Ms = 1000, Result = "Completed", Path = @"C:\x" },
            new HistoryRow { Ts = 0, Dir = "out", DeviceName = "+pc", Kind = "text", Bytes = 12, Result = "Completed", Path = "ignored" },
        ]);
        var lines = File.ReadAllLines(file);
        Assert.Equal(2, n);
        Assert.StartsWith("Date,Direction,Device", lines[0]);
        Assert.Contains(",Received,'=cmd,files,1,\"a, \"\"b\"\"\",1536,1.50 KB,1.0,1.50 KB/s,Completed,,C:\\x", lines[1]);
        Assert.Contains(",Sent,'+pc,text,0,,12,12 characters,0.0,,Completed,,", lines[2]);
        Assert.EndsWith(",", lines[2]);
    }
}

public class FirewallTests
{
    const string Exe = "/opt/handoff/Handoff.exe";

    [Theory]
    [InlineData("v2|Action=Allow|Active=TRUE|Dir=In|Protocol=6|Profile=Private|App=/opt/handoff/Handoff.exe|", 1)]
    [InlineData("v2|Action=Allow|Active=TRUE|Dir=In|Protocol=6|LPort=53530-53533|RA4=LocalSubnet|", 1)]
    [InlineData("v2|Action=Block|Active=TRUE|Dir=In|App=/opt/handoff/Handoff.exe|", 2)]
    [InlineData("v2|Action=Block|Active=TRUE|Dir=In|LPort=53530|", 2)]
    [InlineData("v2|Action=Allow|Active=TRUE|Dir=In|Profile=Public|App=/opt/handoff/Handoff.exe|", 0)]
    [InlineData("v2|Action=Allow|Active=TRUE|Dir=In|Protocol=17|LPort=53530|", 0)]
    [InlineData("v2|Action=Allow|Active=TRUE|Dir=In|LPort=53531-53540|", 0)]
    [InlineData("v2|Action=Allow|Active=TRUE|Dir=In|LPort=53530|RA4=10.0.0.1|", 0)]
    [InlineData("v2|Action=Allow|Active=FALSE|Dir=In|LPort=53530|", 0)]
    [InlineData("v2|Action=Allow|Active=TRUE|Dir=In|", 0)]
    public void MatchReadsRules(string rule, int expected) => Assert.Equal(expected, Firewall.Match(rule, Exe, 53530));

    [Fact]
    public void CheckIsNotNeededInLoopbackAndUnknownOffWindows()
    {
        var was = Paths.Loopback;
        Paths.Loopback = true;
        Assert.Equal(FirewallState.NotNeeded, Firewall.Check(Exe, 53530));
        Paths.Loopback = false;
        try { Assert.Equal(FirewallState.Unknown, Firewall.Check(Exe, 53530, fresh: true)); }
        finally { Paths.Loopback = was; }
    }
}

public class IdentityTests
{
    [Fact]
    public void KeyIsKeptAndAnUnreadableOneIsReplaced()
    {
        Temp.DataDir();
        var a = Identity.LoadOrCreate();
        Assert.Equal(a.Fingerprint, Identity.LoadOrCreate().Fingerprint);
        Assert.Matches("^[0-9a-f]{64}$", a.Fingerprint);
        File.WriteAllBytes(Paths.IdentityFile, [1, 2, 3]);
        var b = Identity.LoadOrCreate();
        Assert.NotEqual(a.Fingerprint, b.Fingerprint);
        Assert.True(File.Exists(Paths.IdentityFile + ".unreadable"));
    }

    [Fact]
    public void VerificationCodeIsSixDigitsAndBindsTheNonces()
    {
        byte[] n1 = [1, 2, 3], n2 = [4, 5, 6];
        var code = Identity.VerificationCode("aa", "bb", n1, n2);
        Assert.Matches(@"^\d{3} \d{3}$", code);
        Assert.Equal(code, Identity.VerificationCode("aa", "bb", [1, 2, 3], [4, 5, 6]));
        Assert.NotEqual(code, Identity.VerificationCode("aa", "bb", n1, [4, 5, 7]));
    }
}

public class ChannelTests
{
    static (Identity, Identity) Two()
    {
        Temp.DataDir(); var a = Identity.LoadOrCreate();
        Temp.DataDir(); return (a, Identity.LoadOrCreate());
    }

    [Fact]
    public async Task BothSidesSeeTheOtherKeyAndTalk()
    {
        var (a, b) = Two();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepting = Task.Run(async () => await Channel.AcceptAsync(await listener.AcceptTcpClientAsync(), b, default));
        using var client = await Channel.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, a, default);
        using var server = await accepting;
        listener.Stop();
        Assert.Equal((b.Fingerprint, a.Fingerprint), (client.PeerFingerprint, server.PeerFingerprint));

        await client.Send(new Msg { Tag = "hello", Items = [new Item { Path = "d/a.txt", Size = 3 }] });
        var hello = (await server.ReadMsg(5000));
        Assert.Equal(("hello", "d/a.txt", 3L), (hello.Tag, hello.Items![0].Path, hello.Items[0].Size));
        var buf = new byte[Channel.Header + 4];
        buf[5] = 7; buf[8] = 9;
        await server.SendData(buf, 4);
        var into = new byte[16];
        var frame = await client.Read(into);
        Assert.Equal((null, 4, (byte)7, (byte)9), (frame.Msg, frame.Data, into[0], into[3]));
        await server.Send(new Msg { Tag = "ok" });
        Assert.Equal("ok", (await client.ReadMsg(5000)).Tag);
        buf = new byte[Channel.Header + 1];
        await client.SendData(buf, 1);
        await Assert.ThrowsAsync<ProtocolException>(() => server.ReadMsg(5000));
    }

    [Fact]
    public async Task UnknownFrameKindIsRefused()
    {
        var (a, b) = Two();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepting = Task.Run(async () => await Channel.AcceptAsync(await listener.AcceptTcpClientAsync(), b, default));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "x", ClientCertificates = [a.Cert] });
        using var server = await accepting;
        listener.Stop();
        await ssl.WriteAsync(new byte[] { 3, 0, 0, 0, 2, (byte)'{', (byte)'}' });
        await Assert.ThrowsAsync<ProtocolException>(() => server.Read(new byte[16]));
    }
}

public class IpcTests
{
    [Fact]
    public void AskReachesServeAndAReplyKeepsItsLines()
    {
        Paths.InstanceKey = ".test" + Guid.NewGuid().ToString("N")[..6];
        Assert.Null(Ipc.Ask(new Command { Cmd = "show" }, 300));
        using var stop = new CancellationTokenSource();
        Ipc.Serve(c => $"{c.Cmd}\n{string.Join(",", c.Files)}", stop.Token);
        Assert.Equal($"send{Environment.NewLine}a.txt,b.txt", Ipc.Ask(new Command { Cmd = "send", Files = ["a.txt", "b.txt"] }));
        stop.Cancel();
    }
}

public class PhonePagesTests
{
    [Fact]
    public void NamesAreEncodedAndZipNeedsTwoFiles()
    {
        var s = new PhoneShare { Files = [new Item { Path = "d/<b>.txt", Size = 5 }] };
        var one = PhonePages.Download(s, "PC & <i>");
        Assert.Contains("Files from PC &amp; &lt;i&gt;", one);
        Assert.Contains("d / &lt;b&gt;.txt", one);
        Assert.Contains($"href=\"/{s.Token}/f/0\"", one);
        Assert.DoesNotContain("/zip", one);
        s.Files.Add(new Item { Path = "c.txt", Size = 1 });
        Assert.Contains($"href=\"/{s.Token}/zip\"", PhonePages.Download(s, "PC"));
        Assert.Contains("Send to PC &amp; me", PhonePages.Upload(s, "PC & me"));
    }
}

public class PathsTests
{
    [Fact]
    public void ArgumentsSetTheSwitchesThatSettingsFollow()
    {
        var (dir, loop, scratch) = (Paths.DataDir, Paths.Loopback, Paths.Scratch);
        try
        {
            Paths.Loopback = false;
            Paths.Read(["--send", "x", "--scratch", "--loopback", "--port", "6100"]);
            Assert.True(Paths.Loopback && Paths.Scratch);
            Assert.StartsWith(Path.GetTempPath(), Paths.DataDir);
            Assert.NotEqual(dir, Paths.DataDir);
            var s = new Settings { Port = 7000 };
            Assert.Equal((6100, 6101), (s.EffectivePort, s.PhonePort));
            Paths.PortOverride = null;
            Assert.Equal((7000, 7001), (s.EffectivePort, s.PhonePort));
        }
        finally { (Paths.DataDir, Paths.Loopback, Paths.Scratch, Paths.PortOverride) = (dir, loop, scratch, null); }
    }
}

public class NamesTests
{
    [Fact]
    public void LandingNamesStayInTheFolderAndNeverOverwrite()
    {
        var root = Temp.Dir();
        Assert.Equal(Path.Combine(root, "_", "_", "etc", "x.txt"), Names.Land(root, "../../etc/x.txt"));
        Assert.Equal(Path.Combine(root, "C_", "a_b.txt"), Names.Land(root, @"C:\a|b.txt"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "");
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Assert.Equal(Path.Combine(root, "a (2).txt"), Names.Land(root, "a.txt", taken));
        Assert.Equal(Path.Combine(root, "b.txt"), Names.Land(root, "b.txt", taken));
        Assert.Equal(Path.Combine(root, "B (2).TXT"), Names.Land(root, "B.TXT", taken));
        Assert.Equal(["d", "e", "f.txt"], Names.Parts(@"d\e/f.txt"));
        Assert.True(Names.IsLink(" https://example.org/a?b=1 "));
        Assert.False(Names.IsLink("see https://example.org"));
        Assert.False(Names.IsLink("ftp://example.org"));
    }
}
