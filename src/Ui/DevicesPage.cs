/*
 * Shows the Devices tab as a WPF page: notices at the top, a tile for each device the engine
 * reports, an add-by-address row, and a card for each transfer. The host calls Tick repeatedly.
 * Tick rebuilds the tiles only when a signature string of everything they show changes. Notices
 * are rebuilt the same way under their own signature, and transfer cards are kept in a dictionary
 * and updated in place. App.PendingSend is shared with the rest of the app: when it holds paths,
 * tiles gain an accent border and a click sends those paths, and Send files… uses them instead of
 * opening a picker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Handoff.Core;
using Microsoft.Win32;

namespace Handoff.Ui;

/// <summary>The Devices tab: the other Handoffs on the network, and (when something is being sent) the chooser.</summary>
public sealed class DevicesPage : PageBase {
    public override string Title => "Devices";

    /// <summary>
    /// Emptied and refilled by Notices whenever its signature changes.
    /// </summary>
    private readonly StackPanel _notices = new();
    private readonly StackPanel _transfers = new();
    /// <summary>
    /// Each tile has a 12 bottom margin, so this negative margin cancels the gap left under the
    /// last row.
    /// </summary>
    private readonly WrapPanel _tiles = new() { Margin = new Thickness(0, 0, 0, -12) };
    /// <summary>
    /// Text and visibility are set in Tick; shown only when no device is listed.
    /// </summary>
    private readonly TextBlock _empty = UiKit.T("", 12.5, UiKit.Faint, italic: true);
    private readonly TextBlock _addNote = UiKit.T("", 12.5, UiKit.Dim, italic: true);
    private readonly TextBlock _noTransfers = UiKit.T("Nothing is being sent or received right now.", 12.5, UiKit.Faint);
    private readonly TextBox _address = new() { Width = 260, TextAlignment = TextAlignment.Left };
    /// <summary>
    /// Keyed by each transfer's Xfer value, so a card survives across ticks and is only
    /// re-rendered.
    /// </summary>
    private readonly Dictionary<string, TransferCard> _cards = new();
    private readonly TextBlock _clear;
    /// <summary>
    /// Last signatures built by Tick and Notices. Both built strings are never empty, so the first
    /// call always builds the page.
    /// </summary>
    private string _sig = "", _noticeSig = "";
    private FirewallState _firewall = FirewallState.Unknown;
    /// <summary>
    /// Fmt.Now value at the last firewall check. Setting it to zero makes the next Notices call
    /// check again.
    /// </summary>
    private long _firewallAt;
    /// <summary>
    /// Set while AddByAddress is awaited, so a second Enter or click does nothing until the first
    /// finishes.
    /// </summary>
    private bool _adding;

    public DevicesPage() {
        var add = new Button { Content = "Add", Margin = new Thickness(10, 0, 0, 0) };
        add.Click += async (_, _) => await Add();
        // Enter in the address box runs the same Add as the button.
        _address.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Add(); };
        var addRow = new StackPanel { Orientation = Orientation.Horizontal };
        addRow.Children.Add(_address);
        addRow.Children.Add(add);
        _addNote.Visibility = Visibility.Collapsed;

        // Hidden by Transfers until at least one transfer has finished.
        _clear = UiKit.Link("Clear finished", () => App.Engine.ClearFinished());
        var header = new DockPanel();
        DockPanel.SetDock(_clear, Dock.Right);
        header.Children.Add(_clear);
        header.Children.Add(UiKit.Caption("Transfers"));

        Content = UiKit.Stack(14,
            _notices,
            UiKit.Titled("Devices on your network",
                UiKit.Stack(12,
                    _tiles,
                    _empty,
                    UiKit.T("Drag files or folders onto a device to send them. Nothing is sent to a device, or taken from one, until both screens have shown the same verification code once.", 12, UiKit.Faint, italic: true))),
            UiKit.Titled("Add by address",
                UiKit.Stack(10,
                    UiKit.T("For a PC that does not show up by itself: one on another subnet, or reached over a VPN such as Tailscale. Type its IP address or host name; add :port if it uses a different port.", 12.5, UiKit.Dim, italic: true),
                    addRow,
                    _addNote)),
            UiKit.Card(UiKit.Stack(0, header, _noTransfers, _transfers), pad: 16));
    }

    /// <summary>Ask a named device directly: the answer to a network that cannot be scanned.</summary>
    private async Task Add() {
        // A blank box is ignored, but the text is passed to AddByAddress untrimmed.
        if (_adding || _address.Text.Trim() == "") return;
        _adding = true; Note("Looking for Handoff at that address…", UiKit.Dim);
        var result = await App.Engine.AddByAddress(_address.Text);
        _adding = false;
        // The engine signals success with an "OK: " prefix and returns a message otherwise. For
        // example, "OK: Added desk" shows "Added desk" in the Good colour and clears the box.
        var ok = result.StartsWith("OK: ");
        Note(ok ? result[4..] : result, ok ? UiKit.Good : UiKit.Bad);
        if (ok) _address.Clear();
    }

    private void Note(string text, Brush color) {
        _addNote.Text = text; _addNote.Foreground = color;
        // Passing "" hides the note line completely.
        _addNote.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    public override void Tick() {
        var engine = App.Engine;
        var devices = engine.Devices();
        // Every device field the tiles display goes into the signature. It also includes the
        // pending count (-1 when there is none, so null and an empty list differ) and the theme,
        // because tile borders, click handling and brushes depend on them.
        var sig = string.Join("|", devices.Select(d => $"{d.Id}:{d.Name}:{d.Online}:{d.Verified}:{d.AutoAccept}:{d.KeyChanged}:{d.Host}:{d.Port}:{d.Manual}")) + "#" + (App.PendingSend?.Count ?? -1) + "#" + UiKit.IsDark;
        if (sig != _sig) {
            _sig = sig;
            // Tiles are recreated, not patched, so each one's handlers capture the current device
            // state.
            _tiles.Children.Clear();
            foreach (var d in devices) _tiles.Children.Add(Tile(d));
            // With no devices, the message tells "engine not running" apart from "running but
            // found nothing".
            _empty.Text = devices.Count > 0 ? ""
                : !engine.Running ? "Handoff is not active yet, so it is not looking for other PCs."
                : "No other PCs found yet. Handoff has to be running on the other PC too, and both have to be on the same network, marked Private in Windows. A PC elsewhere can be added by address below.";
            _empty.Visibility = devices.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        Notices(engine);
        Transfers(engine);
    }

    // --- The top of the page: what a sending device is waiting for, and what needs doing before anything works. ---

    private void Notices(Engine e) {
        // The Windows firewall check is only re-run now and then.
        if (Fmt.Now - _firewallAt > 5_000) {
            // The firewall query runs only after more than 5,000 Fmt.Now units have passed; in
            // between, the cached state is reused.
            _firewallAt = Fmt.Now;
            _firewall = Firewall.Check(Environment.ProcessPath, e.Settings.EffectivePort);
        }
        var networks = e.Running ? e.Networks() : e.NetworksNow();
        // Networks that are not allowed, with duplicates by Id collapsed to the first one.
        var hidden = networks.Where(n => !n.Allowed).GroupBy(n => n.Id).Select(g => g.First()).ToList();
        // The firewall introduction is never shown when Paths.Loopback is set.
        var intro = !e.Settings.FirewallIntroDone && !Paths.Loopback;
        // The string joins every input the notices depend on. A null PendingSend adds nothing to
        // the string, while Flash text, the pause flag and the listener count all change it.
        var sig = intro + "|" + e.Running + "|" + e.ListenError + "|" + _firewall + "|" + string.Join(",", hidden.Select(n => n.Id))
            + "|" + networks.Count + "|" + App.PendingSend?.Count + "|" + App.Flash + "|" + e.PauseReceiving + "|" + e.ListeningOn().Count;
        // When nothing has changed, the existing notice cards and their buttons are left as they
        // are.
        if (sig == _noticeSig) return;
        _noticeSig = sig;
        _notices.Children.Clear();

        // If the user chose what to send from Explorer and got lost, this is the last chance to notice and cancel.
        if (App.PendingSend is { Count: > 0 } pending) {
            // TrimEnd lets GetFileName return a folder's name. For example, "C:\Docs\" plus two
            // more paths shows "Docs and 2 more".
            var what = pending.Count == 1 ? Path.GetFileName(pending[0].TrimEnd('\\')) : $"{Path.GetFileName(pending[0].TrimEnd('\\'))} and {pending.Count - 1} more";
            Notice(UiKit.Accent, "Choose a device to send to", $"Ready to send: {what}. Click a device below.",
                ("Cancel", App.ClearPending, false));
        }

        // App.Flash is part of the signature, so once Dismiss changes it the notice goes on the
        // next tick.
        if (App.Flash != "") Notice(UiKit.Watch, "", App.Flash, ("Dismiss", () => App.Say(""), false));

        // Before anything else: until this has been answered once, nothing further is shown.
        if (intro) {
            Notice(UiKit.Accent, "Before Handoff starts listening",
                "To receive files, Handoff has to accept connections from other PCs on your network. The first time it does, " +
                "Windows Firewall shows its own \"allow access\" prompt: tick Private networks only, leave Public networks unticked, " +
                "and choose Allow. Or let Handoff add the rule now through Windows' administrator prompt: it covers Handoff only, " +
                "its own ports only, and Private networks only.",
                ("Start, and let Windows ask", () => App.Engine.Update(s => s.FirewallIntroDone = true), true),
                ("Add firewall rule", async () => { await AddRule(); App.Engine.Update(s => s.FirewallIntroDone = true); }, false));
            // Until the introduction is answered, only the pending-send and flash notices appear
            // above it, and nothing below it.
            return;
        }
        if (!e.Running) return;

        if (e.ListenError != "") Notice(UiKit.Bad, "Other PCs cannot reach this one", e.ListenError);
        if (networks.Count == 0) Notice(UiKit.Watch, "No network", "This PC is not connected to a network, so there is nobody to send to.");

        // A network Windows marks Public: Handoff neither announces itself there nor listens, because a café or an
        // airport network would take offers for anyone.
        foreach (var n in hidden) {
            // Allow removes any saved entry with the same Id before adding one, so each network id
            // appears at most once in AllowedNetworks.
            Notice(UiKit.Watch, $"Hidden on \"{n.Name}\"", $"Windows has this network marked {n.CategoryText}, so on it Handoff does not announce itself, does not listen and cannot be reached. That is the right behaviour in a café or an airport. If this is a network you trust, mark it Private in Windows' network settings, or allow just this one here.",
                ($"Allow \"{n.Name}\"", () => App.Engine.Update(s => { s.AllowedNetworks.RemoveAll(a => a.Id == n.Id); s.AllowedNetworks.Add(new AllowedNetwork { Id = n.Id, Name = n.Name }); }), false));
        }

        // Without the rule, Windows drops connections aimed at this PC on a Private network before Handoff sees them,
        // and a rule left blocking by an earlier Cancel says so: this device can still send (its own outgoing
        // connection gets a reply), but other PCs may not be able to see or reach it.
        if (e.ListeningOn().Count > 0 && _firewall is FirewallState.Missing or FirewallState.Blocked) {
            // This is shown only while something is actually listening and the check reports
            // Missing or Blocked; Unknown shows nothing.
            Notice(UiKit.Bad, "Other PCs cannot reach this one",
                (_firewall == FirewallState.Blocked ? "Windows Firewall has a rule that blocks Handoff (that is what choosing Cancel on Windows' prompt leaves behind). " : "Windows Firewall has no rule that lets Handoff in on Private networks. ")
                + "You can still send, but nothing can be sent to this PC and others may not see it. Adding the rule needs Windows' administrator approval; it covers Handoff only, its own ports, and Private networks only.",
                ("Add firewall rule", async () => await AddRule(), true));
        }

        // Resuming also calls App.Bump after clearing the engine flag.
        if (e.PauseReceiving)
            Notice(UiKit.Watch, "Receiving is paused", "Other PCs are told this PC is not taking anything right now.",
                ("Resume receiving", () => { App.Engine.PauseReceiving = false; App.Bump(); }, false));
    }

    /// <summary>Ask Windows (one UAC prompt) to add the inbound rule, then check again right away.</summary>
    private async Task AddRule() {
        var s = App.Engine.Settings;
        // The rule request covers three ports: the effective listening port, the phone port and
        // the discovery port.
        var ok = await Firewall.RequestAdd(s.EffectivePort, s.PhonePort, Engine.DiscoveryPort);
        // Resetting the timestamp makes the elapsed-time test in Notices pass, so the new rule is
        // reflected on the next tick.
        _firewallAt = 0;
        // On success the flash is cleared; on failure it explains that nothing changed.
        App.Say(ok ? "" : "The firewall rule was not added: Windows' administrator prompt was turned down, or the command failed. Nothing was changed.");
    }

    /// <summary>A tinted notice with optional title and buttons ((label, action, isPrimary) triples).</summary>
    private void Notice(Brush color, string title, string text, params (string Label, Action Click, bool Primary)[] actions) {
        var body = new StackPanel();
        // With no title the text sits flush at the top, since the margin below is 0.
        if (title != "") body.Children.Add(UiKit.T(title, 14, bold: true));
        var line = UiKit.T(text, 12.5, UiKit.Dim, italic: true);
        line.Margin = new Thickness(0, title == "" ? 0 : 4, 0, 0);
        body.Children.Add(line);
        if (actions.Length > 0) {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            foreach (var (label, click, primary) in actions) {
                // Primary actions become standard buttons; the rest become ghost buttons through
                // UiKit.Ghost.
                if (primary) {
                    var b = new Button { Content = label, Margin = new Thickness(0, 0, 8, 0) };
                    b.Click += (_, _) => click();
                    row.Children.Add(b);
                } else row.Children.Add(UiKit.Ghost(label, click));
            }
            body.Children.Add(row);
        }
        // A 4-wide bar on the left edge carries the notice's colour.
        var bar = new Border { Width = 4, Background = color, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 12, 0) };
        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Left);
        panel.Children.Add(bar);
        panel.Children.Add(body);
        var card = UiKit.Card(panel, pad: 14);
        card.Margin = new Thickness(0, 0, 0, 10);
        _notices.Children.Add(card);
    }

    // --- The device list ---

    private Border Tile(DeviceView d) {
        var id = d.Id;
        var name = UiKit.T(d.Name, 15, bold: true);
        name.Margin = new Thickness(8, 0, 0, 0);
        var header = new DockPanel();
        // A changed key outranks online state, so such a device shows the Bad colour even when
        // online.
        var dot = UiKit.Dot(d.KeyChanged ? UiKit.Bad : d.Online ? UiKit.Good : UiKit.Grey);
        DockPanel.SetDock(dot, Dock.Left);
        header.Children.Add(dot);
        header.Children.Add(name);
        // Status wording is chosen in this order: key changed, then unverified, then auto-accept,
        // then plain verified.
        var status = UiKit.T(
            d.KeyChanged ? "Key has changed: verify again before using it"
            : !d.Verified ? "Not verified yet"
            : d.AutoAccept ? "Verified  ·  accepted without asking"
            : "Verified", 12, d.KeyChanged ? UiKit.Bad : d.Verified ? UiKit.Dim : UiKit.Watch, italic: true);
        var where = d.Online ? "Online" : "Offline";
        // The host is hidden when MainWindow.StoreShots is set. The port is added only when it is
        // neither 53530 nor 0. For example, host "desk" on port 6000, added manually, shows
        // "Online · desk:6000 · added by address".
        if (!MainWindow.StoreShots && d.Host != "") where += $"  ·  {d.Host}" + (d.Port is not 53530 and not 0 ? $":{d.Port}" : "") + (d.Manual ? "  ·  added by address" : "");
        var seen = UiKit.T(where, 11.5, UiKit.Faint);

        // Everything on a device is on visible controls.
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, -6) };
        // Send and verify buttons pass d.Online here, so they are disabled for offline devices.
        void Btn(string text, Action click, bool enabled = true) { var b = UiKit.Ghost(text, click); b.Margin = new Thickness(0, 0, 6, 6); b.IsEnabled = enabled; buttons.Children.Add(b); }
        if (d.KeyChanged) {
            // Forgetting first drops the old key, so Verify starts from nothing. Shorten turns an
            // "OK: " result into an empty flash.
            Btn("Verify again", async () => { App.Engine.Forget(id); App.Say(Shorten(await App.Engine.Verify(id))); }, d.Online);
            Btn("Forget", () => App.Engine.Forget(id));
        } else {
            Btn("Send files…", () => PickAndSend(id), d.Online);
            Btn("Send clipboard", () => App.SendClipboard(id), d.Online);
            if (!d.Verified) Btn("Verify", async () => App.Say(Shorten(await App.Engine.Verify(id))), d.Online);
            // Everything less routine sits behind one restrained overflow control.
            var more = UiKit.Ghost("⋯", () => { }); more.Margin = new Thickness(0, 0, 0, 6);
            var menu = new ContextMenu();
            void Item(string text, Action click) { var m = new MenuItem { Header = text }; m.Click += (_, _) => click(); menu.Items.Add(m); }
            if (d.Verified) {
                // The menu label shows the opposite of the current setting, and choosing it flips
                // AutoAccept.
                Item(d.AutoAccept ? "Ask before accepting from this device" : "Accept from this device without asking", () => App.Engine.SetAutoAccept(id, !d.AutoAccept));
                Item("Verify again", async () => { App.Engine.Forget(id); App.Say(Shorten(await App.Engine.Verify(id))); });
            }
            Item(d.Verified ? "Forget this device" : "Remove from the list", () => App.Engine.Forget(id));
            more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
            buttons.Children.Add(more);
        }

        var tile = new Border {
            Width = 300, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5),
            BorderBrush = App.PendingSend != null && d.Online && !d.KeyChanged ? UiKit.Accent : UiKit.Line,
            Background = UiKit.Panel2, AllowDrop = d.Online && !d.KeyChanged,
            Child = UiKit.Stack(4, header, status, seen, buttons),
            Opacity = d.Online ? 1 : 0.7,
        };
        // The accent border appears only for file drops, and DragLeave or Drop resets it.
        tile.DragEnter += (_, a) => { if (a.Data.GetDataPresent(DataFormats.FileDrop)) tile.BorderBrush = UiKit.Accent; };
        tile.DragOver += (_, a) => { a.Effects = a.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; a.Handled = true; };
        tile.DragLeave += (_, _) => tile.BorderBrush = UiKit.Line;
        tile.Drop += (_, a) => {
            tile.BorderBrush = UiKit.Line;
            // Only a non-empty string array from the file-drop format is sent.
            if (a.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths) App.Send(id, paths);
        };
        // Clicking anywhere on a tile that is waiting for a destination is how the user picks one (drag and drop still works too).
        if (App.PendingSend != null && d.Online && !d.KeyChanged) {
            tile.Cursor = Cursors.Hand;
            tile.MouseLeftButtonUp += (_, a) => {
                // Clicks that started inside a button on the tile are left to that button.
                if (a.OriginalSource is DependencyObject o && FindButton(o)) return;
                if (App.PendingSend is { } paths) App.Send(id, paths);
            };
        }
        return tile;
    }

    // A button click also bubbles up to the tile; ignore those.
    private static bool FindButton(DependencyObject? o) { for (var n = o; n != null; n = n is Visual ? VisualTreeHelper.GetParent(n) : null) if (n is Button) return true; return false; }

    /// <summary>
    /// Success results become "", which the callers pass to App.Say.
    /// </summary>
    private static string Shorten(string result) => result.StartsWith("OK: ") ? "" : result;

    private static void PickAndSend(string id) {
        // If paths are already pending, they are sent without opening the file dialog.
        if (App.PendingSend is { } pending) { App.Send(id, pending); return; }
        var dialog = new OpenFileDialog { Title = "Choose files to send", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog() == true && dialog.FileNames.Length > 0) App.Send(id, dialog.FileNames);
    }

    // --- The transfer list ---

    private void Transfers(Engine e) {
        var all = e.Transfers();
        _noTransfers.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _clear.Visibility = all.Any(t => t.Finished) ? Visibility.Visible : Visibility.Collapsed;
        // Add cards as transfers appear, update them in place, and remove a card only once its transfer has gone.
        foreach (var gone in _cards.Keys.Where(k => all.All(t => t.Xfer != k)).ToList()) {
            _transfers.Children.Remove(_cards[gone]);
            _cards.Remove(gone);
        }
        for (var i = 0; i < all.Count; i++) {
            if (!_cards.TryGetValue(all[i].Xfer, out var card)) {
                _cards[all[i].Xfer] = card = new TransferCard(all[i]);
                // A new card is inserted at its list position, clamped to the panel's current
                // count. Existing cards are never reordered.
                _transfers.Children.Insert(Math.Min(i, _transfers.Children.Count), card);
            }
            // Every card is rendered on every tick, so progress updates without rebuilding the
            // panel.
            card.Render();
        }
    }
}
