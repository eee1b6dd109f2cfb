using System.Drawing;
using System.Drawing.Drawing2D;

namespace FenveVex.App;

/// <summary>The app's icons, drawn in code (the app ships no icon files).</summary>
public static class AppIcons
{
    /// <summary>A 32×32 tray icon: three rising bars on a rounded blue tile.</summary>
    public static Icon CreateTrayIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var tile = new GraphicsPath();
            tile.AddArc(0, 0, 12, 12, 180, 90);
            tile.AddArc(19, 0, 12, 12, 270, 90);
            tile.AddArc(19, 19, 12, 12, 0, 90);
            tile.AddArc(0, 19, 12, 12, 90, 90);
            tile.CloseFigure();
            using var background = new SolidBrush(Color.FromArgb(255, 76, 163, 255));
            g.FillPath(background, tile);
            g.FillRectangle(Brushes.White, 7, 18, 4, 8);
            g.FillRectangle(Brushes.White, 14, 12, 4, 14);
            g.FillRectangle(Brushes.White, 21, 6, 4, 20);
        }
        // The handle lives as long as the app's one tray icon.
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
