using System.IO;

namespace Handoff.Core;

/// <summary>Item paths as they travel ('/' separated and relative), and safe names for what lands here.</summary>
public static class Names
{
    static readonly char[] Bad = "<>:\"/\\|?*".ToCharArray();

    public static string[] Parts(string path) => path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The trimmed text is one http or https address.</summary>
    public static bool IsLink(string text)
    {
        var t = text.Trim();
        return !t.Any(char.IsWhiteSpace) && Uri.TryCreate(t, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https");
    }

    /// <summary>One name part made safe for a Windows file name: no separators, reserved characters or "..".</summary>
    public static string Clean(string part)
    {
        var s = new string(part.Select(c => c < 32 || Bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return s == "" ? "_" : s;
    }

    /// <summary>
    /// Where an item from another device lands under <paramref name="root"/>: its relative path made safe
    /// (it never leaves root), and "name (2).ext" when that file exists already or is in <paramref name="taken"/>.
    /// </summary>
    public static string Land(string root, string relative, ISet<string>? taken = null)
    {
        var parts = Parts(relative).Select(Clean).ToList();
        if (parts.Count == 0) parts.Add("file");
        var dir = Path.Combine([root, .. parts.SkipLast(1)]);
        var name = Path.GetFileNameWithoutExtension(parts[^1]);
        var ext = Path.GetExtension(parts[^1]);
        var path = Path.Combine(dir, parts[^1]);
        for (var n = 2; File.Exists(path) || Directory.Exists(path) || taken?.Contains(path) == true; n++)
            path = Path.Combine(dir, $"{name} ({n}){ext}");
        taken?.Add(path);
        return path;
    }
}
