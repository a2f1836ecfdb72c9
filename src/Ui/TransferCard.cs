/*
 * Shows one transfer as a card and refreshes it from the Transfer object each time Render is
 * called. The constructor only lays out the controls and wires the buttons to App.Engine calls on
 * the transfer's Xfer. Render reads the transfer's state, byte counts, current item and note, then
 * sets every text, colour, bar value and button visibility. It writes each of these on every call,
 * so a call leaves nothing from an earlier state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Handoff.Core;

namespace Handoff.Ui;

/// <summary>
/// One transfer, shown as a progress bar with its speed and how much is left, and with buttons
/// to pause, cancel, retry or show the received files in their folder.
/// </summary>
public sealed class TransferCard : Border
{
    private readonly Transfer _t;
    private readonly TextBlock _head;
    private readonly TextBlock _state = UiKit.T("", 12.5, UiKit.Dim);
    private readonly TextBlock _line = UiKit.T("", 12, UiKit.Dim);
    private readonly TextBlock _file = UiKit.T("", 12, UiKit.Faint);
    private readonly TextBlock _note = UiKit.T("", 12, UiKit.Watch, wrap: true);
    private readonly Bar _bar = new(7);
    private readonly Bar _fileBar = new(4);
    private readonly Button _pause, _cancel, _retry, _open;

    public TransferCard(Transfer t)
    {
        _t = t;
        _head = UiKit.T("", 13.5, bold: true);

        // The same button pauses and resumes: it passes the opposite of PausedLocal, and Render
        // switches the label to match.
        _pause = UiKit.Ghost("Pause", () => App.Engine.Pause(_t.Xfer, !_t.PausedLocal));
        _cancel = UiKit.Ghost("Cancel", () => App.Engine.Cancel(_t.Xfer));
        _retry = UiKit.Ghost("Try now", () => App.Engine.RetryNow(_t.Xfer));
        _open = UiKit.Ghost("Show in folder", () => App.Reveal(_t.Landing));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var b in new[] { _pause, _retry, _cancel, _open }) actions.Children.Add(b);
        var status = new DockPanel();
        // The state text is docked right and added before the heading. As the last child, the
        // heading then fills the space left over.
        DockPanel.SetDock(_state, Dock.Right);
        status.Children.Add(_state);
        status.Children.Add(_head);

        _fileBar.Margin = new Thickness(0, 3, 0, 0);
        _fileBar.Opacity = 0.75;

        Child = UiKit.Stack(6, status, _bar, _line,
            UiKit.Stack(0, _file, _fileBar), _note, actions);
        Padding = new Thickness(0, 12, 0, 12);
        BorderBrush = UiKit.Line;
        BorderThickness = new Thickness(0, 1, 0, 0);
    }

    public void Render()
    {
        var t = _t;
        _head.Text = $"{(t.Incoming ? "↓  From" : "↑  To")} {t.DeviceName}:  {(t.Kind == "text" ? "Text" : t.Summary)}";

        // The fallback arm covers Failed and any state not listed above.
        _state.Text = t.State switch
        {
            XferState.Preparing => "Getting ready…",
            XferState.Connecting => "Connecting…",
            XferState.Verifying => "Verifying the other PC…",
            XferState.Waiting => t.Incoming ? "Waiting for your answer" : "Waiting to be accepted…",
            XferState.Running => t.Incoming ? "Receiving" : "Sending",
            XferState.Paused => t.PausedLocal ? "Paused" : "Paused on " + t.DeviceName,
            XferState.Reconnecting => "Connection lost",
            XferState.Done => t.FilesFailed > 0 ? "Finished with errors"
                : (t.Incoming ? "Received and verified" : "Sent and verified"),
            XferState.Declined => "Declined",
            XferState.Cancelled => "Cancelled",
            _ => "Failed",
        };
        _state.Foreground = t.State switch
        {
            XferState.Done => t.FilesFailed > 0 ? UiKit.Watch : UiKit.Good,
            XferState.Failed or XferState.Reconnecting => UiKit.Bad,
            XferState.Declined or XferState.Cancelled => UiKit.Watch,
            _ => UiKit.Dim,
        };

        // With a known total the fraction is Done / Total, so 250 of 1000 gives 0.25. A zero total
        // avoids dividing by zero: a finished transfer shows a full bar and any other state shows
        // an empty one.
        var fraction = t.Total > 0
            ? (double)t.Done / t.Total
            : (t.State == XferState.Done ? 1.0 : 0.0);
        _bar.Set(fraction, t.State == XferState.Done ? UiKit.Good
            : t.State is XferState.Declined or XferState.Cancelled or XferState.Failed ? UiKit.Grey : null);
        // Text transfers have no byte progress, so the bar is hidden and the line below shows a
        // character count instead.
        _bar.Visibility = t.Kind == "text" ? Visibility.Collapsed : Visibility.Visible;

        if (t.Kind == "text")
        {
            _line.Text = $"{t.Text.Length:N0} characters";
        }
        else
        {
            var line = $"{Fmt.Size(t.Done)} of {Fmt.Size(t.Total)}  ·  {Fmt.Count(t.FileCount, "file")}";
            // Speed and time left appear only while running with a positive speed. A negative
            // EtaMs omits the time left.
            if (t.State == XferState.Running && t.Speed > 0) line += "  ·  " + Fmt.Speed(t.Speed)
                + (t.EtaMs >= 0 ? "  ·  " + Fmt.Span(t.EtaMs) + " left" : "");
            // The average is Done * 1000 / ActiveMs. For example, 10,000,000 done over 4,000 ms
            // gives 2,500,000 per second. The guards keep ActiveMs and Done above zero.
            if (t.Finished && t.ActiveMs > 0 && t.Done > 0) line += $"  ·  {Fmt.Span(t.ActiveMs)}"
                + $"  ·  {Fmt.Speed((double)t.Done * 1000 / t.ActiveMs)} on average";
            _line.Text = line;
        }

        // Uses the current item only while unfinished and only when the index falls inside Items.
        var current = !t.Finished && t.Current >= 0 && t.Current < t.Items.Count ? t.Items[t.Current] : null;
        // The per-file line shows only for transfers of more than one file that are running,
        // paused or reconnecting.
        var showFile = current != null && t.FileCount > 1
            && t.State is XferState.Running or XferState.Paused or XferState.Reconnecting;
        _file.Visibility = _fileBar.Visibility = showFile ? Visibility.Visible : Visibility.Collapsed;
        if (showFile)
        {
            // The percentage uses integer division, so 300 sent of 1200 gives 25. A zero-size file
            // shows 100. The file number counts finished files plus one, so 2 ok and 1 failed show
            // file 4.
            _file.Text = $"{string.Join(" / ", Names.Parts(current!.Path))}  ·  "
                + $"{(current.Size > 0 ? current.Sent * 100 / current.Size : 100)}%  ·  "
                + $"file {t.FilesOk + t.FilesFailed + 1} of {t.FileCount}";
            _fileBar.Set(current.Size > 0 ? (double)current.Sent / current.Size : 1.0);
        }

        _note.Text = t.Note;
        // Red for a failure, dim for a clean finish, and the warning colour for every other state,
        // including a finish with failed files.
        _note.Foreground = t.State == XferState.Failed ? UiKit.Bad
            : (t.State == XferState.Done && t.FilesFailed == 0 ? UiKit.Dim : UiKit.Watch);
        _note.Visibility = t.Note == "" ? Visibility.Collapsed : Visibility.Visible;

        var canPauseOrCancel = !t.Finished;
        // Pause applies only to file transfers that are running or paused.
        _pause.Visibility = canPauseOrCancel && t.Kind == "files"
            && t.State is XferState.Running or XferState.Paused ? Visibility.Visible : Visibility.Collapsed;
        _pause.Content = t.PausedLocal ? "Resume" : "Pause";
        // Try now appears only for outgoing transfers waiting to reconnect.
        _retry.Visibility = canPauseOrCancel && !t.Incoming && t.State == XferState.Reconnecting
            ? Visibility.Visible : Visibility.Collapsed;
        _cancel.Visibility = canPauseOrCancel ? Visibility.Visible : Visibility.Collapsed;
        // Show in folder needs a finished incoming transfer with a landing path and at least one
        // file received.
        _open.Visibility = t.Incoming && t.Finished && t.Landing != "" && t.FilesOk > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
