using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Handoff.Core;

/// <summary>
/// Windows' Network List Manager, reached through COM with <c>dynamic</c>: which network each adapter is on,
/// and whether Windows has it marked Public, Private or Domain.
/// </summary>
public static class NetworkListManager
{
    public enum NLM_NETWORK_CATEGORY { Public = 0, Private = 1, DomainAuthenticated = 2 }

    static readonly Guid Clsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    /// <summary>
    /// This PC's IPv4 networks now. Where the COM call fails (off Windows) every network counts as Public;
    /// in loopback mode the one network is 127.0.0.1, Private.
    /// </summary>
    public static List<Network> Scan(Settings s)
    {
        if (Paths.Loopback)
            return [new Network { Id = "loopback", Name = "Loopback (test mode)", Address = "127.0.0.1", Adapter = "loopback", Category = NLM_NETWORK_CATEGORY.Private, Allowed = true }];
        var byAdapter = new Dictionary<Guid, (string Name, NLM_NETWORK_CATEGORY Category)>();
        try
        {
            dynamic nlm = Activator.CreateInstance(Type.GetTypeFromCLSID(Clsid, true)!)!;
            foreach (dynamic c in nlm.GetNetworkConnections())
            {
                dynamic net = c.GetNetwork();
                byAdapter[(Guid)c.GetAdapterId()] = ((string)net.GetName(), (NLM_NETWORK_CATEGORY)(int)net.GetCategory());
            }
        }
        catch (Exception ex) { Log.Write("Network List Manager: " + ex.Message); }

        var list = new List<Network>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var address = ni.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
            if (address == null) continue;
            var (name, category) = Guid.TryParse(ni.Id, out var g) && byAdapter.TryGetValue(g, out var known) ? known : (ni.Name, NLM_NETWORK_CATEGORY.Public);
            list.Add(new Network
            {
                Id = name, Name = name, Address = address.ToString(), Adapter = ni.Name, Category = category,
                Allowed = category == NLM_NETWORK_CATEGORY.Private || s.AllowedNetworks.Any(a => a.Id.Equals(name, StringComparison.OrdinalIgnoreCase)),
            });
        }
        return list;
    }
}
