/*
 * Builds the phone page and keeps its list of live phone links in step with the engine. The two
 * buttons and the drop target hand files or an upload request to App.Engine. Start only shows or
 * hides the error that comes back. The link itself appears on a later Tick, which reads
 * App.Engine.Shares(), adds one card per new share token, removes cards whose token has gone, and
 * refreshes the status and remaining-time lines of every card on each call. _cards is the shared
 * state that lets Tick build each card once and update it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Handoff.Core;
using Microsoft.Win32;

namespace Handoff.Ui;

/// <summary>
/// The phone page: starts a link to send files to a phone or receive them from one, and shows
/// each live link with its QR code, its address and how long it stays open. It also explains
/// that a phone link is not encrypted.
/// </summary>
public sealed class PhonePage : PageBase
{
    public override string Title => "Phone";
    private readonly StackPanel _live = new();
    /// <summary>
    /// Holds the engine's error text for the last start attempt. It stays collapsed until Start
    /// receives a non-empty error.
    /// </summary>
    private readonly TextBlock _note = UiKit.T("", 12.5, UiKit.Bad, wrap: true);
    /// <summary>
    /// Keyed by share token. It keeps the card to remove later, the two text blocks Tick rewrites
    /// on every call, and the share the card was built for.
    /// </summary>
    private readonly Dictionary<string, (Border card, TextBlock status, TextBlock time, PhoneShare p)> _cards = new();

    public PhonePage()
    {
        var sendFile = new Button { Content = "Choose files to send…", HorizontalAlignment = HorizontalAlignment.Left };
        sendFile.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Title = "Choose files for the phone", CheckFileExists = true, Multiselect = true };
            // The engine is called only when the dialog returns true. Cancelling or closing it
            // starts nothing.
            if (dlg.ShowDialog() == true) Start(App.Engine.ShareToPhone(dlg.FileNames));
        };
        var receive = new Button { Content = "Show a code to receive", HorizontalAlignment = HorizontalAlignment.Left };
        receive.Click += (_, _) => Start(App.Engine.ReceiveFromPhone());
        _note.Visibility = Visibility.Collapsed;

        var pick = UiKit.Titled("Send to phone",
            UiKit.Stack(10,
                UiKit.T("Pick files, or drop them here, and Handoff shows a QR code. Scan it with the camera " +
                    "of a phone or tablet on the same Wi-Fi to get a page to download them from. No app is " +
                    "needed on the phone.", 12.5, UiKit.Dim, wrap: true),
                sendFile));
        pick.AllowDrop = true;
        // Offers a copy effect only for file drops, so other dragged data shows the no-drop
        // cursor. Marking the event handled keeps that choice from being overridden further up.
        pick.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        pick.Drop += (_, e) =>
        {
            // Ignores drops that carry no file paths or an empty list, so the engine never
            // receives an empty share.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            {
                Start(App.Engine.ShareToPhone(paths));
            }
        };

        Content = UiKit.Stack(14,
            _live,
            UiKit.Row(pick, UiKit.Titled("Receive from phone",
                UiKit.Stack(10,
                    UiKit.T("Shows a QR code that opens an upload page on the phone. What the phone sends " +
                        "arrives through the same question as anything else: nothing is taken until you " +
                        "accept it here.", 12.5, UiKit.Dim, wrap: true),
                    receive))),
            _note,
            UiKit.Titled("How safe is a phone link?", UiKit.Stack(8,
                UiKit.T("Less safe than PC to PC, and it is better to know that. Transfers between two PCs " +
                    "running Handoff are encrypted and each PC's key is verified. A phone link is an " +
                    "ordinary web page served by this PC: its traffic is not encrypted, so someone else on " +
                    "the same Wi-Fi who can listen in on the network could see the files as they pass.",
                    12.5, UiKit.Fg, wrap: true),
                UiKit.T("What protects it: the link contains a long random one-time code, so nobody can " +
                    "guess it; it only answers devices on the local network; it stops working after the " +
                    "transfer or when its time is up (set in Settings, 10 minutes unless changed); and the " +
                    "small web server behind it is shut down whenever no link is live. Use it on your own " +
                    "Wi-Fi, not on a shared one.", 12.5, UiKit.Dim, wrap: true))));
    }

    /// <summary>
    /// Only the error part of the result is used here. A successful start clears and collapses the
    /// note, so an earlier error does not linger.
    /// </summary>
    private void Start((PhoneShare p, string error) result)
    {
        _note.Text = result.error;
        _note.Visibility = result.error == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    public override void Tick()
    {
        var shares = App.Engine.Shares();
        // The ToList copies the stale keys first, because removing entries from _cards while
        // enumerating its Keys would throw. For example, if _cards holds A and B and the engine
        // reports A and C, B is removed here, C gets a new card below, and A is only refreshed.
        foreach (var k in _cards.Keys.Where(k => shares.All(s => s.Token != k)).ToList())
        {
            _live.Children.Remove(_cards[k].card);
            _cards.Remove(k);
        }
        foreach (var p in shares)
        {
            // The card is built only the first time a token is seen. Later ticks reuse it through
            // v.
            if (!_cards.TryGetValue(p.Token, out var v))
            {
                var status = UiKit.T("", 13, null, wrap: true);
                var time = UiKit.T("", 12.5, UiKit.Dim);
                var address = UiKit.Raw(p.Url);
                // Caps the address box so a very long URL cannot stretch the card.
                address.MaxHeight = 60;
                // The lambda captures the share this card was built for, so the button always ends
                // that link.
                var close = UiKit.Ghost("Close this link now", () => App.Engine.EndShare(p, "Closed here."));
                close.HorizontalAlignment = HorizontalAlignment.Left;

                // Uploads have no files yet. A send caption totals the file sizes, so two files of
                // 1000 and 500 give Fmt.Count(2, "file") and Fmt.Size(1500).
                var caption = p.Upload ? "Receive from phone"
                    : "Send to phone: " + Fmt.Count(p.Files.Count, "file")
                     + ", " + Fmt.Size(p.Files.Sum(f => f.Size));
                var text = UiKit.Stack(10,
                    UiKit.T(caption, 16, bold: true),
                    UiKit.T("Scan this with the phone's camera. The phone has to be on the same network as " +
                        "this PC.", 12.5, UiKit.Dim, wrap: true),
                    status,
                    time,
                    UiKit.T("Or type this address into the phone's browser:", 12, UiKit.Faint),
                    address,
                    UiKit.T("Not encrypted: protected only by the one-time code in the link. Anyone who " +
                        "gets this code while it is live gets the same page.", 12, UiKit.Watch, wrap: true),
                    close);

                var qr = Qr.Draw(p.Url, 230);
                var grid = new Grid();
                // The first column sizes to the QR code and the second takes the remaining width
                // for the text stack.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.Children.Add(qr);
                text.Margin = new Thickness(22, 0, 0, 0);
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);

                var card = UiKit.Card(grid, 20);
                card.BorderBrush = UiKit.Accent;
                card.Margin = new Thickness(0, 0, 0, 14);
                _live.Children.Add(card);
                _cards[p.Token] = v = (card, status, time, p);
            }
            v.status.Text = p.Status;
            // Once the expiry time has passed, the card shows "Finishing…" until the share drops
            // out of Shares and the card is removed.
            var left = p.Expires - Fmt.Now;
            v.time.Text = left > 0 ? "The link stops working in " + Fmt.Span(left) + ", or as soon as the transfer is done." : "Finishing…";
        }
    }
}
