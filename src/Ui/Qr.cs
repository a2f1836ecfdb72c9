using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using QRCoder;

namespace Handoff.Ui;

/// <summary>
/// Draws a QR code with the platform's own vector shapes. QRCoder works out the code, each dark
/// module becomes a square of one path on a white canvas, and that canvas is scaled into a white
/// rounded card of the given size.
/// </summary>
public static class Qr
{
    public static FrameworkElement Draw(string text, double size)
    {
        using var generator = new QRCodeGenerator();
        // Level M error correction is used, which still reads the code when a small part of it is
        // damaged.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var m = data.ModuleMatrix;
        // ModuleMatrix is square, so its row count is also its width.
        var n = m.Count;

        var geometry = new StreamGeometry();
        using (var c = geometry.Open())
        {
            // Each module is one unit square in the geometry, so the whole code is n by n units,
            // and the canvas below matches that size.
            for (var y = 0; y < n; y++)
            {
                for (var x = 0; x < n; x++)
                {
                    if (m[y][x])
                    {
                        // Each dark module is its own closed, filled figure inside a single
                        // geometry, so one Path draws the whole code.
                        c.BeginFigure(new Point(x, y), isFilled: true, isClosed: true);
                        c.LineTo(new Point(x + 1, y), false, false);
                        c.LineTo(new Point(x + 1, y + 1), false, false);
                        c.LineTo(new Point(x, y + 1), false, false);
                    }
                }
            }
        }
        // Freezing makes the geometry read-only, which lets WPF share it without tracking changes.
        geometry.Freeze();

        var path = new Path { Data = geometry, Fill = Brushes.Black, Stretch = Stretch.None, SnapsToDevicePixels = true };
        // Aliased edges keep the squares crisp when the viewbox below scales them up.
        RenderOptions.SetEdgeMode(path, EdgeMode.Aliased);

        var code = new Canvas { Width = n, Height = n, Background = Brushes.White };
        code.Children.Add(path);

        // The 4-unit padding keeps a white margin round the modules inside the rounded card, and
        // the Viewbox scales the n-unit canvas to fit.
        return new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Viewbox { Child = code, Stretch = Stretch.Uniform },
        };
    }
}
