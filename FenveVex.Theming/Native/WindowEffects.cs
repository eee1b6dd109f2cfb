/*
 * Static helpers that change the native window behind a WPF Window through DWM and user32 calls.
 * Every helper gets the window handle through GetHandle, so calling one before the window is shown
 * creates the handle early. The backdrop, corner and dark-mode helpers catch exceptions, log them
 * at debug level and report failure, if at all, through their return value. The extended-style,
 * z-order and cursor helpers let exceptions propagate. The two style setters rewrite the extended
 * style only when it actually changes, and then make the system refresh the frame.
 */
namespace FenveVex.Theming.Native;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using FenveVex.Core.Diagnostics;

public static class WindowEffects
{
    public static IntPtr GetHandle(Window window)
    {
        // EnsureHandle creates the window handle if it does not exist yet, so the result is a real
        // window handle.
        return new WindowInteropHelper(window).EnsureHandle();
    }

    /// <summary>Windows 11 acrylic/mica/tabbed backdrop. Returns false on older builds.</summary>
    public static bool ApplySystemBackdrop(Window window, SystemBackdropStyle style)
    {
        if (style == SystemBackdropStyle.None)
        {
            return false;
        }

        try
        {
            var handle = GetHandle(window);
            var value = (int)style;
            // The call succeeds when DwmSetWindowAttribute returns 0. The enum's integer value is
            // passed as the attribute data.
            return NativeMethods.DwmSetWindowAttribute(handle, NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE, ref value, sizeof(int)) == 0;
        }
        catch (Exception ex)
        {
            Log.Debug("System backdrop unavailable: " + ex.Message);
            return false;
        }
    }

    /// <summary>Blur-behind fallback for Windows 10 and older compositions.</summary>
    public static bool ApplyAcrylicFallback(Window window, Color tint, double tintOpacity)
    {
        try
        {
            var handle = GetHandle(window);
            // Opacity is clamped to the range 0 to 1 and scaled to a byte. For 0.5, 127.5 rounds
            // to the even value 128.
            var alpha = (int)Math.Round(Math.Clamp(tintOpacity, 0, 1) * 255.0);
            // The accent gradient color is ABGR: alpha in the top byte, then B, G and R. Alpha 0x80
            // with tint (0x20, 0x40, 0x60) gives the bit pattern 0x80604020. Alpha of 128 or more
            // sets the sign bit of the int.
            var color = (alpha << 24) | (tint.B << 16) | (tint.G << 8) | tint.R;

            var accent = new NativeMethods.AccentPolicy
            {
                AccentState = NativeMethods.ACCENT_ENABLE_ACRYLICBLURBEHIND,
                AccentFlags = 2,
                GradientColor = color
            };

            // The policy is copied into an unmanaged buffer because the native call takes a
            // pointer and a size. The finally block frees the buffer after the call, whether the
            // call succeeds or throws.
            var data = new NativeMethods.WindowCompositionAttributeData
            {
                Attribute = NativeMethods.WCA_ACCENT_POLICY,
                Data = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.AccentPolicy>()),
                SizeOfData = Marshal.SizeOf<NativeMethods.AccentPolicy>()
            };
            try
            {
                Marshal.StructureToPtr(accent, data.Data, false);
                // For this call a nonzero return means success.
                return NativeMethods.SetWindowCompositionAttribute(handle, ref data) != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(data.Data);
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Acrylic fallback unavailable: " + ex.Message);
            return false;
        }
    }

    public static void ApplyCornerPreference(Window window, WindowCornerPreference preference)
    {
        // Skips the call for Default and on Windows builds below 22000.
        if (preference == WindowCornerPreference.Default || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return;
        }

        try
        {
            var handle = GetHandle(window);
            var value = (int)preference;
            // The result is ignored, so a failed call is silent.
            NativeMethods.DwmSetWindowAttribute(handle, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref value, sizeof(int));
        }
        catch (Exception ex)
        {
            Log.Debug("Corner preference unavailable: " + ex.Message);
        }
    }

    public static void ApplyImmersiveDarkMode(Window window, bool dark)
    {
        try
        {
            var handle = GetHandle(window);
            var value = dark ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(handle, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
        }
        catch (Exception ex)
        {
            Log.Debug("Dark title bar unavailable: " + ex.Message);
        }
    }

    public static void SetClickThrough(Window window, bool clickThrough)
    {
        var handle = GetHandle(window);
        // Enabling adds both NOACTIVATE and TRANSPARENT. Disabling removes both, including a
        // NOACTIVATE that was set for another reason.
        var current = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE);
        var updated = current;
        if (clickThrough)
        {
            updated |= NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TRANSPARENT;
        }
        else
        {
            updated &= ~NativeMethods.WS_EX_TRANSPARENT;
            if ((current & NativeMethods.WS_EX_NOACTIVATE) != 0)
            {
                updated &= ~NativeMethods.WS_EX_NOACTIVATE;
            }
        }
        // Writes only on a real change. FRAMECHANGED makes the new style take effect without
        // moving, resizing or activating the window.
        if (updated != current)
        {
            NativeMethods.SetWindowLongEx(handle, NativeMethods.GWL_EXSTYLE, new IntPtr(updated));
            NativeMethods.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_FRAMECHANGED);
        }
    }

    public static bool IsClickThrough(Window window)
    {
        // Only the TRANSPARENT bit is checked, not NOACTIVATE.
        return (NativeMethods.GetWindowLong(GetHandle(window), NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_TRANSPARENT) != 0;
    }

    public static void SetToolWindow(Window window, bool toolWindow)
    {
        var handle = GetHandle(window);
        var current = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE);
        var updated = toolWindow ? current | NativeMethods.WS_EX_TOOLWINDOW : current & ~NativeMethods.WS_EX_TOOLWINDOW;
        if (updated != current)
        {
            NativeMethods.SetWindowLongEx(handle, NativeMethods.GWL_EXSTYLE, new IntPtr(updated));
            NativeMethods.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_FRAMECHANGED);
        }
    }

    public static void SetAlwaysOnTop(Window window, bool alwaysOnTop)
    {
        var handle = GetHandle(window);
        // The native z-order is set first. WPF's Topmost is then updated to match, so the two
        // agree afterward.
        NativeMethods.SetWindowPos(handle, alwaysOnTop ? NativeMethods.HwndTopmost : NativeMethods.HwndNotTopmost,
            0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        window.Topmost = alwaysOnTop;
    }

    public static Point GetCursorPositionDip()
    {
        // If the cursor position cannot be read, the origin is returned.
        if (!NativeMethods.GetCursorPos(out var point))
        {
            return new Point(0, 0);
        }

        // The position is scaled by the DPI of the monitor under the cursor. At 144 DPI, a pixel x
        // of 1500 becomes 1500 × 96 / 144 = 1000 DIPs. A DPI of zero leaves the coordinates
        // unscaled.
        NativeMethods.GetDpiForMonitor(NativeMethods.MonitorFromPoint(point, 2), 0, out var dpiX, out var dpiY);
        var scaleX = dpiX > 0 ? 96.0 / dpiX : 1.0;
        var scaleY = dpiY > 0 ? 96.0 / dpiY : 1.0;
        return new Point(point.X * scaleX, point.Y * scaleY);
    }
}
