using System.IO;
using Handoff.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Handoff.Tests;

/// <summary>Throw-away data folders; Paths is static, so tests run one at a time.</summary>
static class Temp
{
    public static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "handoff-test-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Points Paths.DataDir at a fresh folder and returns it.</summary>
    public static string DataDir() => Paths.DataDir = Dir();

    public static async Task Until(Func<bool> done, int ms = 10000)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            if (waited > ms) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(50);
        }
    }
}

/// <summary>One PC of a loopback test: its data folder, database and engine, started as the App starts it.</summary>
sealed class Pc : IDisposable
{
    public readonly string Dir = Temp.DataDir();
    public readonly Db Db;
    public Engine E;
    public readonly List<string> Codes = new();
    public bool SayYes = true;
    public readonly List<Transfer> Asked = new();
    public string Received => Path.Combine(Dir, "Received");

    public Pc(string name)
    {
        Paths.Loopback = true;
        Db = new Db();
        E = Make();
        var port = FreePort();
        E.Update(s => { s.DeviceName = name; s.Port = port; s.ReceivedFolder = Received; });
        E.Start();
    }

    public string Id => E.Settings.DeviceId;

    Engine Make()
    {
        var e = new Engine(Db);
        e.ConfirmCode = (_, code) => { lock (Codes) Codes.Add(code); return Task.FromResult(SayYes); };
        e.Offered = t => { lock (Asked) Asked.Add(t); return Task.FromResult(SayYes); };
        return e;
    }

    /// <summary>The program closed and opened again on the same data folder.</summary>
    public void Restart(bool newKey = false)
    {
        E.Stop();
        Paths.DataDir = Dir;
        if (newKey) File.Delete(Paths.IdentityFile);
        E = Make();
        E.Start();
    }

    public void Dispose()
    {
        E.Stop();
        Db.Dispose();
    }

    /// <summary>A port free on 127.0.0.1 with the next one (the phone port) free too.</summary>
    static int FreePort()
    {
        while (true)
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            if (port >= 65000) continue;
            try { var next = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port + 1); next.Start(); next.Stop(); return port; }
            catch (System.Net.Sockets.SocketException) { }
        }
    }

    /// <summary>Both PCs see each other online.</summary>
    public static async Task Meet(Pc a, Pc b) =>
        await Temp.Until(() => a.E.Find(b.Id)?.Online == true && b.E.Find(a.Id)?.Online == true);

    /// <summary>Both PCs see each other and have verified each other.</summary>
    public static async Task Trust(Pc a, Pc b)
    {
        await Meet(a, b);
        Assert.Equal($"OK: \"{b.E.Settings.DeviceName}\" is verified.", await a.E.Verify(b.Id));
    }
}
