/*
 * Lists past transfers from App.Engine in a table filtered to everything, sent or received, and
 * opens a detail panel with actions when a row is clicked. _rows holds the list behind the table,
 * the export and the row-index lookup in Show, so all three see the same rows. Setting _rev to -1
 * makes the next Tick reload rows; the filter pills, Shown and the initial value all use this.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Handoff.Core;

namespace Handoff.Ui;

public sealed class HistoryPage : PageBase
{
    public override string Title => "History";

    private readonly Table _table =
        new(("When", 1.25, false), ("Device", 1.2, false), ("What", 2.2, false), ("Size", 0.7, true), ("Speed", 0.75, true), ("Result", 1.1, false));
    private readonly Border _detail = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _note = UiKit.T("", 12.5, UiKit.Dim);
    private List<HistoryRow> _rows = new();
    /// <summary>
    /// _filter is 0, 1 or 2 to match the pills; _rev starts at -1, which the computed revision
    /// never equals because it is built from counts.
    /// </summary>
    private int _filter, _rev = -1;

    public HistoryPage()
    {
        var export = new Button { Content = "Export CSV" };
        export.Click += (_, _) => UiKit.RunExport(_note, "handoff-history", "history records",
            file => Export.History(file, _rows));
        // Changing the filter resets _rev and calls Tick at once so the table reloads with the new
        // direction, and hides any open detail, which may show a row that is no longer listed.
        var pills = UiKit.Pills(new[] { ("Everything", 0), ("Sent", 1), ("Received", 2) }, _filter,
            v => { _filter = v; _rev = -1; _detail.Visibility = Visibility.Collapsed; Tick(); });
        Content = UiKit.Stack(14,
            UiKit.Bar(pills, export, _note),
            _detail,
            UiKit.Card(UiKit.Stack(10, _table,
                UiKit.T("Click a line for its details and for Open file, Show in folder and Send again. The history is kept on this PC only.",
                    12, UiKit.Faint, italic: true))));
    }

    public override void Shown() => _rev = -1;

    public override void Tick()
    {
        // Revision mixes finished count times 1000, total count and 500000 in dark mode; for
        // example 3 of 5 finished in light mode gives 3005, in dark mode 503005, so a finished or
        // new transfer or a theme switch triggers a rebuild.
        int rev = App.Engine.Transfers().Count(t => t.Finished) * 1000 + App.Engine.Transfers().Count + (UiKit.IsDark ? 500000 : 0);
        if (rev == _rev) return;
        _rev = rev;

        // Filter 1 asks the engine for "out" rows, 2 for "in" rows and 0 passes null.
        _rows = App.Engine.History(_filter == 1 ? "out" : _filter == 2 ? "in" : null);
        // Speed shows a dash for text, for transfers under 50 ms or with zero bytes. The colour
        // callback gives column 5 a colour by result, column 0 the foreground colour and the rest
        // the dim colour.
        _table.SetRows(_rows.Select(h => new[]
        {
            Fmt.When(h.Ts), (h.Dir == "in" ? "↓  " : "↑  ") + h.DeviceName,
            h.Kind == "text" ? "Text: " + h.Summary : h.Items > 1 ? $"{h.Summary}  ({h.Items:N0} files)" : h.Summary,
            h.Kind == "text" ? $"{h.Bytes:N0} ch" : Fmt.Size(h.Bytes), h.Kind == "text" || h.Ms < 50 || h.Bytes == 0 ? "–" : Fmt.Speed(h.Speed), h.Result
        }).ToList(), (r, c) => c == 5
            ? _rows[r].Result switch { "Completed" => UiKit.Good, "Declined" or "Cancelled" or "Interrupted" or "Completed with errors" => UiKit.Watch, _ => UiKit.Bad }
            : c == 0 ? UiKit.Fg : UiKit.Dim, "Nothing has been sent or received yet.", Show);
    }

    private void Show(int index)
    {
        // Ignores an index outside the current _rows, which Tick may have replaced.
        if (index < 0 || index >= _rows.Count) return;
        var h = _rows[index];
        var actions = new WrapPanel();
        void Act(string text, Action click)
        {
            var b = UiKit.Ghost(text, click);
            b.Margin = new Thickness(0, 0, 8, 6);
            actions.Children.Add(b);
        }

        var sources = new List<string>();
        // For sent files Path holds a JSON list of source paths; if it fails to parse, the list
        // stays empty and no Send again is offered.
        if (h.Dir == "out" && h.Kind == "files")
        {
            try { sources = JsonSerializer.Deserialize<List<string>>(h.Path) ?? new(); }
            catch { }
        }
        if (h.Kind == "text")
        {
            Act("Copy text", () => UiKit.Copy(h.Text));
            if (Names.IsLink(h.Text)) Act("Open link", () => UiKit.Open(h.Text.Trim()));
            if (h.Dir == "out") Act("Send again", () =>
                App.Say(App.Engine.SendText(h.DeviceId, h.Text) == null
                    ? "Handoff is not active right now, so nothing was sent." : ""));
        }
        else if (h.Dir == "in")
        {
            if (System.IO.File.Exists(h.Path)) Act("Open file", () => UiKit.Open(h.Path));
            if (System.IO.File.Exists(h.Path) || System.IO.Directory.Exists(h.Path)) Act("Show in folder", () => App.Reveal(h.Path));
        }
        else if (sources.Count > 0)
        {
            Act("Send again", () =>
            {
                var d = App.Engine.Find(h.DeviceId);
                // Sends directly only to an online device whose key has not changed; otherwise it
                // hands the sources to the send offer. Either way it then navigates to Devices.
                if (d != null && d.Online && !d.KeyChanged) App.Send(h.DeviceId, sources);
                else ((App)Application.Current).OfferSend(sources);
                UiKit.Navigate?.Invoke("Devices");
            });
            if (sources.Count == 1 && (System.IO.File.Exists(sources[0]) || System.IO.Directory.Exists(sources[0])))
                Act("Show in folder", () => App.Reveal(sources[0]));
        }

        // Text is cut to 600 characters, and sources to 12 lines; 15 sources show 12 plus "… and 3
        // more".
        var facts = UiKit.Facts(new[]
        {
            new[] { "When", Fmt.When(h.Ts) },
            new[] { h.Dir == "in" ? "From" : "To", h.DeviceName },
            new[] { "What", h.Kind == "text" ? (h.Text.Length > 600 ? h.Text[..600] + "…" : h.Text) : h.Summary },
            new[] { "Items", h.Kind == "text" ? "" : Fmt.Count(h.Items, "file") },
            new[] { "Size", h.Kind == "text" ? $"{h.Bytes:N0} characters" : Fmt.Size(h.Bytes) },
            new[] { "Time and speed", h.Kind == "text" || h.Ms < 50 ? "" : Fmt.Span(h.Ms) + "  ·  " + Fmt.Speed(h.Speed) },
            new[] { "Result", h.Result },
            new[] { "Details", h.Detail },
            new[] { h.Dir == "in" ? "Landed in" : "Sent from",
                h.Dir == "in" ? h.Path : string.Join("\n", sources.Take(12)) + (sources.Count > 12 ? $"\n… and {sources.Count - 12} more" : "") }
        });
        _detail.Child = UiKit.Detail(h.Dir == "in" ? "Received" : "Sent", () => _detail.Visibility = Visibility.Collapsed, facts, actions);
        _detail.Visibility = Visibility.Visible;
        UiKit.Reveal(_detail);
    }
}
