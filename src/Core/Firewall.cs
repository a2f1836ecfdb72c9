using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Handoff.Core;

/// <summary>
/// Whether Windows Firewall lets other PCs reach Handoff, for the active (Private) network.
/// Handoff adds a plain allow rule there, so this can be read without an
/// administrator: anything more exotic than that - a block rule, a narrowed port range, a
/// restricted scope - makes it report a problem rather than a false all-clear.
/// </summary>
public static class Firewall
{
    public const string RuleName = "Handoff";

    const string Local = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";
    const string Policy = @"SOFTWARE\Policies\Microsoft\WindowsFirewall";

    static readonly object Gate = new();
    static (string Key, long At, FirewallState State) _last;

    /// <summary>
    /// Loopback mode never needs the firewall, so neither the registry nor the cache is touched.
    /// </summary>
    public static FirewallState Check(string exe, int tcpPort, bool fresh = false)
    {
        if (Paths.Loopback) return FirewallState.NotNeeded;
        lock (Gate)
        {
            // Cached briefly so repeated checks do not re-read the registry.
            var key = exe + "|" + tcpPort;
            // A result is reused for three seconds for the same program and port; a different pair
            // or fresh=true reads again.
            if (fresh || _last.Key != key || Environment.TickCount64 - _last.At > 3000)
                _last = (key, Environment.TickCount64, Read(exe, tcpPort));
            return _last.State;
        }
    }

    static FirewallState Read(string exe, int tcpPort)
    {
        try
        {
            // Only the Standard (Private) profile is checked. A firewall turned off there wins
            // over any rule.
            using (var profile = Registry.LocalMachine.OpenSubKey(Local + @"\StandardProfile"))
                if (profile?.GetValue("EnableFirewall") is int off && off == 0) return FirewallState.Off;

            var allowed = false;
            var blocked = false;
            // Both local rules and Group Policy rules are read; any matching block anywhere
            // outweighs every allow.
            foreach (var scope in new[] { Local + @"\FirewallRules", Policy + @"\FirewallRules" })
            {
                using var key = Registry.LocalMachine.OpenSubKey(scope);
                if (key == null) continue;
                foreach (var name in key.GetValueNames())
                    if (key.GetValue(name) is string rule)
                    switch (Match(rule, exe, tcpPort))
                    {
                        case 1: allowed = true; break;
                        case 2: blocked = true; break;
                    }
            }
            // Blocked beats Allowed, and with no matching rule the answer is Missing, never Allowed.
            return blocked ? FirewallState.Blocked : allowed ? FirewallState.Allowed : FirewallState.Missing;
        }
        catch (Exception ex)
        {
            // An unreadable registry gives Unknown rather than a guess either way.
            Log.Write("Firewall check: " + ex.Message);
            return FirewallState.Unknown;
        }
    }

    /// <summary>One registry value: <c>RuleName|k=v|...</c>, fields in no particular order.</summary>
    public static int Match(string rule, string exe, int tcpPort)
    {
        var fields = new List<(string K, string V)>();
        foreach (var part in rule.Split('|'))
            if (part.IndexOf('=') is var i && i > 0) fields.Add((part[..i], part[(i + 1)..]));

        string? FirstValue(string k) => fields.FirstOrDefault(f => f.K.Equals(k, StringComparison.OrdinalIgnoreCase)).V;
        List<string> AllValues(string k) => [.. fields.Where(f => f.K.Equals(k, StringComparison.OrdinalIgnoreCase)).Select(f => f.V)];
        bool MatchesPort(string p) => Covers(p, tcpPort);

        // Only active inbound rules count; a rule missing either field is skipped.
        if (!string.Equals(FirstValue("Active"), "TRUE", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(FirstValue("Dir"), "In", StringComparison.OrdinalIgnoreCase)) return 0;
        var profiles = AllValues("Profile");
        // No Profile field means every profile; otherwise Private must be among them.
        if (profiles.Count > 0 && !profiles.Any(p => p.Equals("Private", StringComparison.OrdinalIgnoreCase))) return 0;
        var protocol = FirstValue("Protocol");
        if (protocol != null && protocol != "6") return 0; // 6 is TCP
        // Rules scoped to a service, app package, user or trust key are left out, as their reach
        // cannot be judged here.
        if (FirstValue("Svc") != null || FirstValue("AppPkgId") != null || FirstValue("LUOwn") != null || FirstValue("TTK") != null) return 0;
        var remote = AllValues("RA4").Concat(AllValues("RA42"));
        var app = FirstValue("App");
        // %vars% in the rule's path are expanded and both paths made full before a case-blind
        // compare.
        if (app != null
            && !string.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(app)), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
            return 0;
        var ports = AllValues("LPort").Concat(AllValues("LPort2_10")).ToList();
        if (ports.Count > 0 && !ports.Any(MatchesPort)) return 0;
        // A block rule counts when it names this program or covers the port.
        if (string.Equals(FirstValue("Action"), "Block", StringComparison.OrdinalIgnoreCase))
            return app != null || ports.Count > 0 ? 2 : 0;
        // Another computer reaches us only if the rule allows it from there.
        if (remote.Any() && !remote.Any(r => r.Equals("LocalSubnet", StringComparison.OrdinalIgnoreCase))) return 0;
        // A rule naming neither program nor port would open everything; it is not counted as
        // Handoff's allow.
        return app != null || ports.Count > 0 ? 1 : 0;
    }

    /// <summary>A registry port entry: "53530" or a range such as "53530-53533".</summary>
    static bool Covers(string spec, int port)
    {
        var dash = spec.IndexOf('-');
        if (dash > 0)
            return int.TryParse(spec[..dash], out var lo) && int.TryParse(spec[(dash + 1)..], out var hi) && port >= lo && port <= hi;
        return int.TryParse(spec, out var v) && v == port;
    }

    /// <summary>The rules to allow inbound connections to this program on the listening ports.</summary>
    public static List<string> AddCommands(string exe, int tcpPort, int phonePort, int discoveryPort) =>
    [
        $"advfirewall firewall delete rule name=\"{RuleName}\" program=\"{exe}\"",
        $"advfirewall firewall add rule name=\"{RuleName}\" description=\"Lets other PCs on a Private network send files to Handoff.\" dir=in action=allow program=\"{exe}\" protocol=TCP localport={tcpPort},{phonePort} profile=private",
        $"advfirewall firewall add rule name=\"{RuleName}\" description=\"Lets Handoff see other PCs running Handoff on a Private network.\" dir=in action=allow program=\"{exe}\" protocol=UDP localport={discoveryPort} profile=private",
    ];

    /// <summary>
    /// The elevated side of <see cref="RequestAdd"/>, run as <c>--firewall-add</c>.
    /// Runs <c>netsh</c> directly rather than through a shell.
    /// </summary>
    public static int AddAsAdministrator(int tcpPort, int phonePort, int discoveryPort, bool dryRun)
    {
        var exe = Environment.ProcessPath!;
        // Ports below 1024 or above 65535 and a path holding a quote are refused with 3, since
        // they go straight into netsh's quoted arguments.
        if (new[] { tcpPort, phonePort, discoveryPort }.Any(p => p < 1024 || p > 65535) || exe.Contains('"')) return 3;
        var code = 0;
        var commands = AddCommands(exe, tcpPort, phonePort, discoveryPort);
        for (var i = 0; i < commands.Count; i++)
        {
            if (dryRun)
            {
                Console.WriteLine("netsh " + commands[i]);
                continue;
            }
            // netsh is taken from the system folder by full path so a netsh.exe elsewhere on the
            // search path is not used.
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"), commands[i])
            { UseShellExecute = false, CreateNoWindow = true })!;
            // Waits at most 20 seconds per step.
            p.WaitForExit(20000);
            Log.Write($"Firewall rule step {i + 1}: netsh exit code {p.ExitCode}.");
            // Deleting a rule that is not there fails; the add is what matters.
            if (i > 0 && p.ExitCode != 0) code = 1;
        }
        return code;
    }

    /// <summary>
    /// Adds the rules by relaunching this app elevated.
    /// </summary>
    public static async Task<bool> RequestAdd(int tcpPort, int phonePort, int discoveryPort)
    {
        try
        {
            // runas needs UseShellExecute=true; that is what raises the elevation prompt.
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--firewall-add {tcpPort} {phonePort} {discoveryPort}")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            if (p == null) return false;
            await p.WaitForExitAsync();
            // Clearing the cache makes the next Check read the new rules.
            lock (Gate) _last = default; // Re-check rather than trusting the cached answer.
            // Exit code 0 from AddAsAdministrator means both adds succeeded; 1 or 3 reads as
            // failure.
            return p.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false; // Declined the elevation prompt.
        }
    }
}
