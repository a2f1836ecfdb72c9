using System.IO;
using System.Text;

namespace Handoff.Core;

/// <summary>History as CSV.</summary>
public static class Export
{
    /// <summary>
    /// Quotes a cell. An exported file can end up opened in a spreadsheet, where a name or
    /// path beginning with = or + is read as a formula.
    /// </summary>
    static string Cell(string s)
    {
        // A leading =, +, -, @, tab or carriage return gets an apostrophe, so a spreadsheet shows
        // text, not a formula.
        if (s.Length > 0 && "=+-@\t\r".Contains(s[0])) s = "'" + s;
        // Quotes are doubled inside a quoted cell: a"b becomes "a""b".
        return s.Contains('"') || s.Contains(',') || s.Contains('\n') || s.Contains('\r') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    public static int History(string file, IEnumerable<HistoryRow> rows)
    {
        var n = 0;
        using var w = new StreamWriter(file, false, new UTF8Encoding(true)); // BOM, so spreadsheets read the accents
        w.WriteLine("Date,Direction,Device,Kind,Items,What,Bytes,Size,Seconds,Speed,Result,Detail,Where");
        foreach (var r in rows)
        {
            w.WriteLine(string.Join(",", new[]
            {
                Fmt.Local(r.Ts).ToString("yyyy-MM-dd HH:mm:ss"), r.Dir == "in" ? "Received" : "Sent", r.DeviceName, r.Kind,
                r.Items.ToString(), r.Summary, r.Bytes.ToString(),
                r.Kind == "text" ? $"{r.Bytes} characters" : Fmt.Size(r.Bytes), (r.Ms / 1000.0).ToString("0.0"),
                r.Kind == "text" || r.Ms <= 0 ? "" : Fmt.Speed(r.Speed), r.Result, r.Detail.ReplaceLineEndings(" | "),
                r.Dir == "in" ? r.Path : "",
            }.Select(Cell)));
            n++;
        }
        return n;
    }
}
