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
