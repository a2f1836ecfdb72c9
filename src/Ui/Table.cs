/*
 * Lays out read-only rows of text in a WPF Grid whose columns are fixed when the table is
 * constructed. Each SetRows call discards every child and rebuilds the table. Row 0 is kept for
 * the optional header, and data rows or the empty message start at row 1. When a click callback is
 * given, a transparent border behind each row takes the mouse, and the cells in front of it stop
 * hit-testing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Handoff.Ui;

/// <summary>A uniform grid of styled text rows. <see cref="SetRows"/> takes rows of pre-formatted strings, optionally
/// colored per cell, optionally click-able whole-row.</summary>
public sealed class Table : Grid
{
    /// <summary>
    /// Header text, star weight and right-alignment flag for each column, fixed for the table's
    /// lifetime.
    /// </summary>
    private readonly (string Header, double Weight, bool Right)[] _cols;

    public Table(params (string Header, double Weight, bool Right)[] cols)
    {
        _cols = cols;
        // Star widths split the space by weight; weights 2 and 1 give the first column two thirds
        // of the width.
        foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Weight, GridUnitType.Star) });
        SetRows([], empty: "Nothing to show yet.");
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush>? color = null, string empty = "Nothing to show yet.",
        Action<int>? click = null, bool wrap = false)
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 exists even when no column has a header, so data always starts at row 1; with
        // nothing in it, the auto height collapses to zero.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        if (_cols.Any(c => c.Header != ""))
        {
            for (var col = 0; col < _cols.Length; col++) Add(UiKit.T(_cols[col].Header, 11.5, UiKit.Dim, bold: true), 0, col, top: 0, bottom: 8);
            // A line under the header, across all columns.
            var rule = new Border { Height = 1, Background = UiKit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            // The rule is in row 0 by default and aligned to the bottom, so it sits under the
            // header texts.
            SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }

        // With no rows, a single wrapped message spans every column in row 1.
        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var none = UiKit.T(empty, 12.5, UiKit.Faint, wrap: true);
            none.Margin = new Thickness(0, 10, 0, 4);
            SetRow(none, 1);
            SetColumnSpan(none, _cols.Length);
            Children.Add(none);
            return;
        }

        for (var ri = 0; ri < rows.Count; ri++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (click != null)
            {
                // A row-spanning hit area behind the cells; it takes the click and the hover.
                var hit = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(4), Margin = new Thickness(-6, 3, -6, -4), Cursor = Cursors.Hand };
                // Copies the loop index so each handler captures its own row number, not the final
                // value of ri.
                var row = ri;
                hit.MouseEnter += (_, _) => hit.Background = UiKit.Panel2;
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                hit.MouseLeftButtonUp += (_, _) => click(row);
                // The hit border is added before that row's cells, so the cells draw on top of its
                // hover background.
                SetRow(hit, ri + 1);
                SetColumnSpan(hit, _cols.Length);
                Children.Add(hit);
            }
            // Cells beyond the column count are ignored, and a short row leaves its trailing
            // columns empty.
            for (var col = 0; col < _cols.Length && col < rows[ri].Length; col++)
            {
                // The color callback can return null for a cell to fall back to the default brush.
                var brush =
                    color?.Invoke(ri, col) ??
                    (col == 0 ? UiKit.Fg : UiKit.Dim); // First column brighter, the rest dim.
                var cell = UiKit.T(rows[ri][col], 12.5, brush, wrap: wrap);
                cell.IsHitTestVisible = click == null; // Clicks belong to the hit area.
                Add(cell, ri + 1, col, top: 7, bottom: 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column after the first gets an 8-unit left gap.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row);
        SetColumn(t, col);
        Children.Add(t);
    }
}
