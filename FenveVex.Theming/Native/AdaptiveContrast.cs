/*
 * Picks light or dark text for a window from what lies behind it, rechecking every 1.5 seconds
 * while the window is loaded and visible. Each check blends the card section brush over the card
 * background, and if the result is translucent it averages screen pixels from 3-pixel bands along
 * the window's edges (grey otherwise). The blend is laid over that opaque backdrop and the
 * result's luminance is compared against thresholds. Four text and track brushes are set in the
 * window's own resources only while the wanted polarity differs from the theme's text colour, and
 * are removed again once the theme's colour already fits.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenveVex.Theming.Native;

/// <summary>
/// Picks dark or light widget text from a measured screen backdrop and repicks it periodically
/// while the window is visible. The screen is sampled in thin bands along the window's edges,
/// the card colours are blended over that backdrop, and the text resources are overridden on the
/// window only when the wanted polarity differs from the theme's own text colour. Each adaptive
/// foreground resource is assigned once per polarity change.
/// </summary>
public sealed class AdaptiveContrast : IDisposable
{
    private readonly Window _window;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Polarity currently forced through the window's resources: true for light text, false for
    /// dark, null when no override is set and the theme brushes show through.
    /// </summary>
    private bool? _lightText;

    /// <summary>
    /// Each entry pairs a resource key with the colour used for light text and the one used for
    /// dark text; Use and Clear walk this same list so that set and removed keys always match.
    /// </summary>
    private static readonly (string Key, Color Light, Color Dark)[] TextKeys =
    {
        ("TextPrimaryBrush", Color.FromRgb(245, 245, 247), Color.FromRgb(15, 23, 42)),
        ("TextSecondaryBrush", Color.FromRgb(216, 216, 222), Color.FromRgb(51, 65, 85)),
        ("TextTertiaryBrush", Color.FromRgb(168, 168, 178), Color.FromRgb(91, 103, 122)),
        ("TrackBrush", Color.FromArgb(56, 255, 255, 255), Color.FromArgb(38, 15, 23, 42)),
    };

    private AdaptiveContrast(Window window)
    {
        _window = window;
        // Background priority keeps the periodic screen sampling behind input and rendering work
        // on the dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(1500),
        };
        _timer.Tick += (_, _) => Refresh();
        // The first check waits for Loaded because Refresh returns early until the window is
        // loaded and has a native handle to measure.
        window.Loaded += (_, _) =>
        {
            Refresh();
            _timer.Start();
        };
        // Closing the window stops the timer so no further ticks run against a closed window.
        window.Closed += (_, _) => Dispose();
    }

    public static AdaptiveContrast Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return new AdaptiveContrast(window);
    }

    /// <summary>
    /// Can also be called directly, for example after the card brushes change, to recheck without
    /// waiting for the next tick.
    /// </summary>
    public void Refresh()
    {
        try
        {
            if (!_window.IsLoaded || !_window.IsVisible)
            {
                return;
            }

            // A missing key or a non-solid brush reads as transparent, which makes the overlay
            // translucent and sends the check to screen sampling.
            Color card = BrushColor("CardBackgroundBrush");
            Color section = BrushColor("CardSectionBrush");
            Color overlay = Over(section, card);
            // Only a translucent card lets the screen show through; sample the screen along the
            // window's edges and fall back to grey when that is not possible.
            Color seed = overlay.A / 255.0 < 0.97 && SampleAround(out Color composited) ? composited : Colors.Gray;
            // The seed is forced opaque, so the backdrop is opaque too; with a fully transparent
            // overlay the backdrop is simply the seed colour.
            Color backdrop = Over(overlay, Color.FromArgb(255, seed.R, seed.G, seed.B));
            double relative = Luminance(backdrop);
            // The theme's own text is treated as light when its luminance is above 0.5, which
            // decides whether an override is needed at all.
            bool currentlyLight = Luminance(ThemeTextColor()) > 0.5;
            // The threshold depends on the present polarity, giving hysteresis: with light text in
            // use, light text stays until luminance reaches 0.55; with dark text, light text is
            // only chosen below 0.4. A backdrop at 0.5 therefore keeps whichever polarity is
            // showing.
            bool wantLight = _lightText ?? currentlyLight ? relative < 0.55 : relative < 0.4;
            if (wantLight == currentlyLight)
            {
                Clear();
                return;
            }

            Use(wantLight);
        }
        catch
        {
            // Cosmetic only; never let screen sampling disturb the window.
        }
    }

    public void Dispose()
    {
        _timer.Stop();
    }

    /// <summary>
    /// Returns early when the polarity is unchanged, so the brushes are replaced only on a change
    /// and not on every tick.
    /// </summary>
    private void Use(bool lightText)
    {
        if (_lightText == lightText)
        {
            return;
        }

        foreach (var (key, lightColor, darkColor) in TextKeys)
        {
            var brush = new SolidColorBrush(lightText ? lightColor : darkColor);
            brush.Freeze();
            // Keys in the window's own dictionary are found before the theme's merged
            // dictionaries, so these brushes override the theme for the window's contents.
            _window.Resources[key] = brush;
        }

        _lightText = lightText;
    }

    /// <summary>
    /// Removes the overrides so the theme brushes from the merged dictionaries apply again; a no-op
    /// when none are set.
    /// </summary>
    private void Clear()
    {
        if (_lightText is null)
        {
            return;
        }

        foreach (var (key, _, _) in TextKeys)
        {
            _window.Resources.Remove(key);
        }

        _lightText = null;
    }

    /// <summary>
    /// Reads the window's merged dictionaries directly, then the application resources, falling
    /// back to white when neither holds a colour under that key.
    /// </summary>
    private Color ThemeTextColor()
    {
        foreach (ResourceDictionary dictionary in _window.Resources.MergedDictionaries)
        {
            if (dictionary["TextPrimaryColor"] is Color color)
            {
                return color;
            }
        }

        return Application.Current?.TryFindResource("TextPrimaryColor") as Color? ?? Colors.White;
    }

    private Color BrushColor(string key)
        => _window.TryFindResource(key) is SolidColorBrush brush ? brush.Color : Colors.Transparent;

    /// <summary>
    /// Straight-alpha over blend; a fully transparent result returns early so Mix never divides by
    /// a zero alpha. Half-transparent white (A=128) over opaque black gives A=255 and channels of
    /// 128.
    /// </summary>
    private static Color Over(Color top, Color bottom)
    {
        double ta = top.A / 255.0, ba = bottom.A / 255.0;
        double outA = ta + ba * (1 - ta);
        byte Mix(byte t, byte b) => (byte)Math.Round((t * ta + b * ba * (1 - ta)) / outA);
        return outA <= 0
            ? Colors.Transparent
            : Color.FromArgb((byte)Math.Round(outA * 255.0), Mix(top.R, bottom.R), Mix(top.G, bottom.G), Mix(top.B, bottom.B));
    }

    /// <summary>
    /// Relative luminance in 0..1: each sRGB channel is linearised, then weighted 0.2126, 0.7152
    /// and 0.0722, so pure green counts far more than pure blue.
    /// </summary>
    private static double Luminance(Color c)
    {
        static double Lin(byte v) => v / 255.0 is var value && value <= 0.04045
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    private bool SampleAround(out Color average)
    {
        average = Colors.Gray;
        IntPtr handle = new WindowInteropHelper(_window).Handle;
        // Works in screen pixels from GetWindowRect; without a native handle or bounds the caller
        // falls back to grey.
        if (handle == IntPtr.Zero || !GetWindowRect(handle, out Rect32 bounds))
        {
            return false;
        }

        int width = bounds.Right - bounds.Left, height = bounds.Bottom - bounds.Top;
        // At least 8 pixels per side keeps the side bands, which are height minus 6 tall,
        // non-empty.
        if (width < 8 || height < 8)
        {
            return false;
        }

        long sr = 0, sg = 0, sb = 0, count = 0;
        void Add(int x, int y, int cw, int ch)
        {
            if (Capture(x, y, cw, ch, out long r, out long g, out long b, out long n))
            {
                sr += r; sg += g; sb += b; count += n;
            }
        }

        // Thin bands along the top and bottom edges plus the left and right edges between them.
        Add(bounds.Left, bounds.Top, width, 3);
        Add(bounds.Left, bounds.Bottom - 3, width, 3);
        Add(bounds.Left, bounds.Top + 3, 3, height - 6);
        Add(bounds.Right - 3, bounds.Top + 3, 3, height - 6);
        // Zero means every band capture failed; the out value stays grey and false is returned.
        if (count == 0)
        {
            return false;
        }

        // Integer average over all sampled pixels from every band that succeeded.
        average = Color.FromRgb((byte)(sr / count), (byte)(sg / count), (byte)(sb / count));
        return true;
    }

    /// <summary>
    /// Copies a screen rectangle into a memory bitmap, reads it back as 32-bit pixels and returns
    /// per-channel sums plus the number of pixels summed; a non-positive size or any failed call
    /// yields false with zero sums.
    /// </summary>
    private static bool Capture(int x, int y, int w, int h, out long r, out long g, out long b, out long count)
    {
        r = g = b = count = 0;
        if (w <= 0 || h <= 0)
        {
            return false;
        }

        IntPtr screen = GetDC(IntPtr.Zero);
        if (screen == IntPtr.Zero)
        {
            return false;
        }

        IntPtr memory = CreateCompatibleDC(screen);
        IntPtr bitmap = CreateCompatibleBitmap(screen, w, h);
        IntPtr previous = SelectObject(memory, bitmap);
        try
        {
            // Copies the screen region at (x, y) to the top-left of the memory bitmap.
            if (!BitBlt(memory, 0, 0, w, h, screen, x, y, SrcCopy))
            {
                return false;
            }

            var info = new BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                Width = w,
                Height = -h, // top-down coordinates
                Planes = 1,
                BitCount = 32,
            };
            // One int per pixel, matching the 32-bit format requested in the header.
            var bits = new int[w * h];
            // GetDIBits needs the bitmap deselected from the device context.
            SelectObject(memory, previous);
            // Zeroing the saved handle stops the finally block from selecting it a second time.
            previous = IntPtr.Zero;
            if (GetDIBits(memory, bitmap, 0, (uint)h, bits, ref info, 0) == 0)
            {
                return false;
            }

            // Every other pixel is enough for an average.
            for (int i = 0; i < bits.Length; i += 2)
            {
                int pixel = bits[i];
                // Each pixel int holds blue in its lowest byte, then green, then red.
                b += pixel & 0xff;
                g += (pixel >> 8) & 0xff;
                r += (pixel >> 16) & 0xff;
                count++;
            }

            return count > 0;
        }
        finally
        {
            // Only restores the original object when the early return after BitBlt left the bitmap
            // still selected.
            if (previous != IntPtr.Zero)
            {
                SelectObject(memory, previous);
            }

            // Bitmap, memory context and screen context are released on every path, including
            // failures.
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private struct Rect32
    {
        public int Left, Top, Right, Bottom;
    }

    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    private const uint SrcCopy = 0x00CC0020;

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Rect32 rect);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hdc, IntPtr bitmap, uint start, uint lines, [Out] int[] bits, ref BitmapInfoHeader info, uint usage);
}
