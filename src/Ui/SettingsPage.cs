/*
 * Builds the Settings page from WPF controls. Each edit goes through App.Engine.Update, and then
 * every control is reloaded from the stored settings. Shown clears the status line and reloads.
 * Tick is called repeatedly, but rebuilds the network, trusted-device and firewall sections only
 * when a signature string built from their inputs changes; handlers clear _sig to force the next
 * rebuild. The _loading flag keeps the checkbox and theme callbacks quiet while Load sets
 * controls. Static members read and write the per-user Run registry value and the Send To
 * shortcut, and both writers do nothing in scratch mode.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Handoff.Core;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace Handoff.Ui;

public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// The per-user Run key under HKCU, so AutostartOn and SetAutostart read and write its
    /// "Handoff" value without elevation.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The order matches the pill values 0, 1 and 2 given in the constructor, so a pill value
    /// indexes straight into this array, and Load turns a stored name back into a pill position
    /// with IndexOf.
    /// </summary>
    static readonly string[] ThemeNames = ["system", "light", "dark"];

    readonly TextBox _name = Box(260), _minutes = Box(60), _port = Box(80);
    /// <summary>
    /// _saved is the single status line that Say fills, coloured good or bad, and collapsed
    /// whenever its text is empty.
    /// </summary>
    readonly TextBlock _folder = UiKit.T("", 13), _saved = UiKit.T("", 12.5, UiKit.Good), _firewallText = UiKit.T("", 13),
                       _about = UiKit.T("", 12.5, UiKit.Dim);
    readonly CheckBox _subfolder = new() { Content = "Put what each device sends in its own subfolder, named after the device" },
                      _autostart = new() { Content = "Start Handoff when I sign in to Windows (in the notification area)" },
                      _sendTo = new() { Content = "Show \"Send with Handoff\" in Explorer's Send to menu" };
    /// <summary>
    /// The fourth, headerless column carries the action text that the row-click handler in Tick
    /// acts on, and Tick colours it with the accent brush.
    /// </summary>
    readonly Table _nets = new(("Network", 1.6, false), ("Windows says", 0.9, false), ("Handoff", 1.5, false),
                               ("", 1.1, false));
    /// <summary>
    /// The two headerless columns hold action words and take the accent colour; clicking any row
    /// opens a context menu rather than acting directly.
    /// </summary>
    readonly Table _trusted = new(("Device", 1.5, false), ("Verified on", 1.0, false), ("Accepting", 1.2, false),
                                  ("", 0.8, false), ("", 0.7, false));
    /// <summary>
    /// Load casts this panel's children to RadioButton and indexes them in the order of the options
    /// passed to Pills.
    /// </summary>
    readonly StackPanel _themes;
    readonly Button _rule;
    /// <summary>
    /// True while Load pushes stored values into controls, so the subfolder and theme handlers do
    /// not save back what is only being displayed.
    /// </summary>
    bool _loading;
    /// <summary>
    /// The last signature Tick drew. An empty value never matches a real one, so resetting it
    /// forces the next Tick to redraw all three sections.
    /// </summary>
    string _sig = "";

    public override string Title => "Settings";

    // ================================================================ layout helpers

    static TextBox Box(double width)
    {
        return new TextBox { Width = width, TextAlignment = TextAlignment.Left,
                             HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// Lays controls out in a row, centring each vertically with a 10-unit gap on its right;
    /// elements that are not FrameworkElements are added unchanged.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center;
                                            fe.Margin = new Thickness(0, 0, 10, 0); }
            row.Children.Add(k);
        }
        return row;
    }

    public SettingsPage()
    {
        // -- general ----------------------------------------------------
        var saveName = new Button { Content = "Save" };
        // Save stores the text as typed and then reloads, so the box shows the stored name
        // afterwards.
        saveName.Click += (_, _) => Save(s => s.DeviceName = _name.Text,
                                         "Name saved. Other PCs see the new name within a few seconds.");

        var change = UiKit.Ghost("Change…", ChooseFolder);
        var open = UiKit.Ghost("Open", App.OpenReceived);
        // Clears the stored folder; the page then shows whatever Settings.Received reports for
        // that.
        var useDefault = UiKit.Ghost("Use Downloads\\Handoff",
                               () => Save(s => s.ReceivedFolder = "", "Received folder set back to Downloads\\Handoff."));

        // -- phone link / ports -----------------------------------------
        var saveMinutes = UiKit.Ghost("Save", () =>
        {
            // "abc", "0" and "121" all fail and show the red hint with nothing saved; "30" is
            // stored.
            if (int.TryParse(_minutes.Text, out var n) && n is >= 1 and <= 120)
                Save(s => s.PhoneMinutes = n, "Saved. It applies to the next phone link.");
            else Say("Type a number of minutes from 1 to 120.", true);
        });
        var savePort = UiKit.Ghost("Save", () =>
        {
            // Below 1024 or above 65500 is refused; for example "80" shows the red hint and leaves
            // the port unchanged.
            if (int.TryParse(_port.Text, out var n) && n is >= 1024 and <= 65500)
                Save(s => s.Port = n, "Port saved. A firewall rule added earlier covers the old port only; " +
                                      "add it again below.");
            else Say("Type a port number from 1024 to 65500.", true);
        });

        // -- this PC ------------------------------------------------------
        _subfolder.Click += (_, _) => { if (!_loading) Save(s => s.SubfolderPerSender = _subfolder.IsChecked == true, ""); };

        // -- systems and start-up -----------------------------------------
        // Each box is re-read afterwards, so a failed or skipped change (scratch mode) shows its
        // real state.
        _autostart.Click += (_, _) => { SetAutostart(_autostart.IsChecked == true); _autostart.IsChecked = AutostartOn(); };
        _sendTo.Click += (_, _) => { SetSendTo(_sendTo.IsChecked == true); _sendTo.IsChecked = SendToOn(); };

        // -- appearance ------------------------------------------------------
        _themes = UiKit.Pills(new[] { ("Match Windows", 0), ("Light", 1), ("Dark", 2) }, 0, v =>
        {
            // Load checks a pill, which raises this callback; without the guard every page load
            // would rewrite the theme and call ThemeChanged.
            if (_loading) return;
            Save(s => s.Theme = ThemeNames[v], "");
            // Called after Save, so the stored theme has already changed when the app is notified.
            App.ThemeChanged();
        });

        // -- firewall ------------------------------------------------------
        _rule = new Button { Content = "Add firewall rule",
                             HorizontalAlignment = HorizontalAlignment.Left };
        _rule.Click += async (_, _) =>
        {
            var s = App.Engine.Settings;
            // The main port, the phone port and the discovery port are passed together, so a
            // single administrator request covers all three.
            var ok = await Firewall.RequestAdd(s.EffectivePort, s.PhonePort, Engine.DiscoveryPort);
            Say(ok ? "Windows added the rule."
                   : "The rule was not added: Windows' administrator prompt was turned down, or the command failed. " +
                     "Nothing was changed.",
                !ok);
            // Forces the next Tick to re-run Firewall.Check and redraw the firewall text and
            // button, whatever the outcome.
            _sig = "";
        };

        var clear = UiKit.Ghost("Clear the history", () =>
        {
            // Cancel or closing the box returns before anything is removed.
            if (MessageBox.Show(Window.GetWindow(this), "Remove every line of the history? Files that were received " +
                "are not touched.", "Handoff", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // Both the stored history and the engine's finished transfers are cleared, so neither
            // source brings the old lines back.
            App.Data.ClearHistory();
            App.Engine.ClearFinished();
            Say("History cleared.");
        });
        clear.HorizontalAlignment = HorizontalAlignment.Left;

        // -- assemble --------------------------------------------------------
        Content = UiKit.Stack(14,
            _saved,
            UiKit.Titled("This PC", UiKit.Stack(10,
                UiKit.T("The name other PCs see for this one.", 12.5, UiKit.Dim),
                Line(_name, saveName))),
            UiKit.Titled("Receiving", UiKit.Stack(10,
                UiKit.T("Where received files go. An existing file is never overwritten: the new one gets a number " +
                      "added to its name.", 12.5, UiKit.Dim),
                _folder,
                Line(change, open, useDefault),
                _subfolder)),
            UiKit.Titled("Trusted devices", UiKit.Stack(10,
                UiKit.T("PCs whose key you have verified. Each still asks before anything is accepted, unless you turn " +
                      "that off for it. Forgetting a device means it has to be verified again.",
                      12.5, UiKit.Dim),
                _trusted)),
            UiKit.Titled("Networks", UiKit.Stack(10,
                UiKit.T("Handoff is only active on networks Windows has marked Private. On any other network it does " +
                      "not announce itself and does not listen, unless you allow that network here.",
                      12.5, UiKit.Dim),
                _nets)),
            UiKit.Titled("Windows Firewall", UiKit.Stack(10,
                _firewallText,
                _rule,
                UiKit.T("The rule lets in Handoff's own program only, on its own ports only, on Private networks only. " +
                      "Adding it goes through Windows' administrator prompt; Handoff never changes the firewall by " +
                      "itself.", 12, UiKit.Faint))),
            UiKit.Titled("Phone links", UiKit.Stack(10,
                UiKit.T("How many minutes a phone link stays live if it is not used. It also stops as soon as its " +
                      "transfer is done.", 12.5, UiKit.Dim),
                Line(_minutes, saveMinutes))),
            UiKit.Titled("Port", UiKit.Stack(10,
                UiKit.T("The port other PCs connect to. The phone link uses the next one up. Leave it alone unless " +
                      "another program already uses it; both PCs can use different ports.", 12.5, UiKit.Dim),
                Line(_port, savePort))),
            UiKit.Titled("Appearance", _themes),
            UiKit.Titled("Start-up and Explorer", UiKit.Stack(8,
                _autostart, _sendTo,
                UiKit.T("Handoff can only receive while it sits in the notification area. Closing the window leaves it " +
                      "there; Exit in its menu stops it.", 12, UiKit.Faint))),
            UiKit.Titled("History", clear),
            UiKit.Titled("About this installation", _about));

        // Stays hidden until Say is given non-empty text.
        _saved.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Empty text collapses the line; problem picks the Bad brush instead of Good.
    /// </summary>
    void Say(string text, bool problem = false)
    {
        _saved.Text = text; _saved.Foreground = problem ? UiKit.Bad : UiKit.Good;
        _saved.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The order matters: the settings change first, then the message, then Load re-reads every
    /// control. Load does not touch _saved, so the message stays visible.
    /// </summary>
    void Save(Action<Settings> change, string said)
    {
        App.Engine.Update(change);
        Say(said);
        Load();
    }

    void ChooseFolder()
    {
        // Starts in the current received folder if it exists, otherwise in Downloads.
        var dlg = new OpenFolderDialog
        {
            Title = "Choose the folder for received files",
            InitialDirectory = Directory.Exists(App.Engine.Settings.Received)
                ? App.Engine.Settings.Received : Paths.Downloads
        };
        // Cancelling the dialog leaves the setting as it was.
        if (dlg.ShowDialog() != true) return;
        var folder = dlg.FolderName;
        try
        {
            // Creates the folder if needed, then writes and deletes a probe file to prove it is
            // writable before the choice is saved.
            Directory.CreateDirectory(folder);
            var test = Path.Combine(folder, ".handoff-write-test");
            File.WriteAllText(test, "");
            File.Delete(test);
        }
        catch (Exception e) { Say("That folder cannot be written to: " + e.Message, true); return; }
        Save(s => s.ReceivedFolder = folder, "Received folder changed.");
    }

    /// <summary>
    /// Clears the status line, reloads the fields and resets _sig so the first Tick after showing
    /// rebuilds the tables.
    /// </summary>
    public override void Shown()
    {
        Say("");
        Load();
        _sig = "";
    }

    void Load()
    {
        _loading = true;
        var s = App.Engine.Settings;
        _name.Text = s.DeviceName;
        _folder.Text = s.Received;
        _subfolder.IsChecked = s.SubfolderPerSender;
        _minutes.Text = s.PhoneMinutes.ToString();
        _port.Text = s.Port.ToString();
        _autostart.IsChecked = AutostartOn();
        _sendTo.IsChecked = SendToOn();

        // A stored "dark" gives index 2. An unrecognised name gives -1, which is clamped to 0
        // ("Match Windows").
        var ti = Math.Max(0, Array.IndexOf(ThemeNames, s.Theme));
        ((RadioButton)_themes.Children[ti]).IsChecked = true;

        // The fingerprint is shown as its first 32 characters in 8 groups of 4, followed by an
        // ellipsis, so it must be at least 32 characters long.
        var fp = App.Engine.Me.Fingerprint;
        _about.Text = $"Handoff {Licensing.Version}\nThis PC's key (fingerprint): " +
                      $"{string.Join(" ", Enumerable.Range(0, 8).Select(i => fp.Substring(i * 4, 4)))} …  " +
                      "It was made on this PC, is stored protected by Windows for your account, and never leaves it.\n" +
                      $"Data folder: {Paths.DataDir}\n" +
                      $"No cloud, no account, no relay servers, no telemetry: files go straight between the two " +
                      $"devices. The only internet traffic is the licence and update check with " +
                      $"{new Uri("https://licensing.example").Host}.";
        _loading = false;
    }

    /// <summary>
    /// Polled repeatedly. The checks above the signature run every time, but the tables are rebuilt
    /// only when something shown in them changed.
    /// </summary>
    public override void Tick()
    {
        var e = App.Engine;
        var nets = e.NetworksNow();
        var known = e.Devices().Where(d => d.Verified).ToList();
        var fw = Firewall.Check(Environment.ProcessPath, e.Settings.EffectivePort);
        // The signature joins the present networks (id, address, allowed flag, category), the
        // verified devices (id, auto-accept, name), the firewall state, the allowed-network ids
        // and the dark-mode flag. A change in any of them redraws all three sections; including
        // IsDark re-applies brushes after a theme switch.
        var sig = string.Join("|", nets.Select(n => $"{n.Id}{n.Address}{n.Allowed}{n.Category}")) + "#" +
                  string.Join("|", known.Select(d => d.Id + d.AutoAccept + d.Name)) + "#" + fw +
                  string.Join(",", e.Settings.AllowedNetworks.Select(a => a.Id)) + UiKit.IsDark;
        if (sig == _sig) return;
        _sig = sig;

        // -- networks: this PC's present ones, then any still allowed but not here ---
        var allowedIds = e.Settings.AllowedNetworks.Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keeps the first entry for each network id, so a network seen on two adapters shows as
        // one row.
        var rows = nets.GroupBy(n => n.Id).Select(g => g.First()).ToList();
        // Allowed networks with no present row, matched case-insensitively. They are listed after
        // the present rows, so a row index at or past rows.Count points into this list.
        var away = e.Settings.AllowedNetworks.Where(a => rows.All(r => !r.Id.Equals(a.Id, StringComparison.OrdinalIgnoreCase))).ToList();
        // With 2 present networks and 1 absent allowed one, rows 0–1 describe rows[0..1] and row 2
        // describes away[0]. In column 2 only present, not-allowed rows get the Watch brush; every
        // other row, absent ones included, gets Good.
        _nets.SetRows(rows.Select(n => new[]
            {
                $"{n.Name}  ({(MainWindow.StoreShots ? n.Adapter : n.Address)})",
                n.CategoryText,
                n.Allowed
                    ? n.Category == NetworkListManager.NLM_NETWORK_CATEGORY.Private ? "Active" : "Active: allowed by you"
                    : "Hidden, not listening",
                n.Category == NetworkListManager.NLM_NETWORK_CATEGORY.Private ? ""
                    : n.Allowed ? "Stop allowing" : "Allow this network"
            })
            .Concat(away.Select(a => new[] { a.Name, "not connected", "Allowed by you", "Stop allowing" })).ToList(),
            (r, c) => c == 3 ? UiKit.Accent : c == 2 ? (r < rows.Count && !rows[r].Allowed
                                       ? UiKit.Watch : UiKit.Good)
                                   : c == 0 ? UiKit.Fg : UiKit.Dim,
            "This PC is not connected to a network.",
            r =>
            {
                var id = r < rows.Count ? rows[r].Id : away[r - rows.Count].Id;
                var name = r < rows.Count ? rows[r].Name : away[r - rows.Count].Name;
                // Private networks are always active and show no action, so clicks on them are
                // ignored.
                if (r < rows.Count && rows[r].Category == NetworkListManager.NLM_NETWORK_CATEGORY.Private) return;
                // The toggle is decided from the stored allowed list, not from the row's Allowed
                // flag, so clicking an absent row always removes it.
                var allowed = allowedIds.Contains(id);
                // Only allowing a network asks for confirmation; stopping takes effect at once.
                if (!allowed && MessageBox.Show(Window.GetWindow(this), "Let Handoff be visible and reachable on " +
                        $"\"{name}\"?\n\nWindows has not marked this network Private. Only do this on a network " +
                        "you trust.", "Handoff", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                Save(s =>
                {
                    // Removing every entry with this id before the optional add leaves at most one
                    // entry per id, whatever its letter case.
                    s.AllowedNetworks.RemoveAll(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                    if (!allowed) s.AllowedNetworks.Add(new AllowedNetwork { Id = id, Name = name });
                }, allowed ? $"Handoff is hidden on \"{name}\" again." : $"Handoff is now active on \"{name}\".");
            });

        // -- trusted devices ---------------------------------------------
        var knownNow = App.Data.Devices();
        // Rows come from App.Data's device list, captured as knownNow, so a row index r maps to
        // knownNow[r].
        _trusted.SetRows(knownNow.Select(d => new[]
            {
                d.Name,
                Fmt.Local(d.Added).ToString("d MMM yyyy"),
                d.AutoAccept ? "Without asking" : "Asks every time",
                d.AutoAccept ? "Ask every time" : "Stop asking",
                "Forget"
            }).ToList(),
            (_, c) => c >= 3 ? UiKit.Accent : c == 0 ? UiKit.Fg : UiKit.Dim,
            "No device has been verified yet.",
            r =>
            {
                var d = knownNow[r];
                var menu = new ContextMenu();
                var toggle = new MenuItem { Header = d.AutoAccept ? "Ask before accepting from this device"
                                                                  : "Accept from this device without asking" };
                // Uses the AutoAccept value captured when the menu was built, then clears _sig so
                // the table redraws with the new state.
                toggle.Click += (_, _) => { App.Engine.SetAutoAccept(d.Id, !d.AutoAccept); _sig = ""; };
                var forget = new MenuItem { Header = "Forget this device" };
                forget.Click += (_, _) => { App.Engine.Forget(d.Id); _sig = ""; };
                menu.Items.Add(toggle); menu.Items.Add(forget);
                // The menu opens immediately, without a placement target.
                menu.IsOpen = true;
            });

        // -- firewall state ----------------------------------------------
        (_firewallText.Text, var brush, var rule) = fw switch
        {
            FirewallState.Allowed =>
                ("Windows Firewall lets Handoff in on Private networks. Other PCs can reach this one.", UiKit.Good,
                 Visibility.Collapsed),
            FirewallState.Off =>
                ("Windows Firewall is switched off for Private networks, so nothing stops other PCs reaching Handoff.",
                 UiKit.Dim, Visibility.Collapsed),
            FirewallState.NotNeeded =>
                ("Test mode: only this PC's own loopback address is in use, which needs no firewall rule.",
                 UiKit.Dim, Visibility.Collapsed),
            FirewallState.Blocked =>
                ("Other PCs cannot reach this one: Windows Firewall has a rule that blocks Handoff. " +
                 "Adding Handoff's rule replaces it.", UiKit.Bad, Visibility.Visible),
            FirewallState.Missing =>
                ("Other PCs cannot reach this one: Windows Firewall has no rule that lets Handoff in. " +
                 "You can still send to others.", UiKit.Bad, Visibility.Visible),
            _ => ("Handoff could not read the firewall's rules, so it cannot tell whether other PCs can reach " +
                  "this one.", UiKit.Watch, Visibility.Visible)
        };
        // The switch returns the brush and button visibility together with the text; the Allowed,
        // Off and NotNeeded states hide the add-rule button.
        _firewallText.Foreground = brush;
        _rule.Visibility = rule;
    }

    // ================================================================ systems

    public static bool AutostartOn()
    {
        // Only checks that the value exists, not which program it points to.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Handoff") is not null;
    }

    public static void SetAutostart(bool on)
    {
        // In scratch mode nothing is written; the constructor's re-read then puts the checkbox
        // back.
        if (Paths.Scratch) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so spaces in it survive; --tray is passed as the start-up
            // argument. DeleteValue with false does not throw when the value is already gone.
            if (on) key.SetValue("Handoff", $"\"{Environment.ProcessPath}\" --tray");
            else key.DeleteValue("Handoff", false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// First programme start after an installation turns start-up with Windows on, once.
    /// After that the shortcut is Settings' alone, so what anyone chose by hand is never put back.
    public static void AutostartFirstRun()
    {
        try
        {
            // Runs only when an unins000.exe sits beside the program, and never in scratch mode.
            if (Paths.Scratch || !File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var done = Registry.CurrentUser.CreateSubKey(@"Software\Handoff")!;
            // A marker value under HKCU\Software\Handoff makes this run once per user. It is
            // written before SetAutostart, so a failure there is not retried later.
            if (done.GetValue("AutostartSet") is not null) return;
            done.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }

    /// <summary>
    /// The shortcut lives in the current user's Send To folder.
    /// </summary>
    static string SendToLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "Send with Handoff.lnk");

    public static bool SendToOn() => File.Exists(SendToLink);

    public static void SetSendTo(bool on)
    {
        if (Paths.Scratch) return;
        try
        {
            // File.Delete does not throw when the shortcut is already missing.
            if (!on) { File.Delete(SendToLink); return; }
            // A .lnk is a COM file; creating one without a reference to it needs the
            // Windows Script Host, which is always there.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic link = shell.CreateShortcut(SendToLink);
            link.TargetPath = Environment.ProcessPath;
            // Explorer appends the selected files after these arguments when the Send To entry is
            // used.
            link.Arguments = "--send";
            // Takes the icon at index 0 of the program's own file.
            link.IconLocation = Environment.ProcessPath + ",0";
            link.Description = "Send to another PC on your network with Handoff";
            // The shortcut is written to disk only here; errors are logged, and the caller
            // re-reads SendToOn to show the result.
            link.Save();
        }
        catch (Exception e) { Log.Write("Send to menu: " + e.Message); }
    }
}
