/*
 * Converts window layer names to and from WindowLayer and places a window's z-order at top, normal
 * or bottom. Attach stores a layer provider per window and, once a handle exists, installs a
 * message hook and applies the provider's current layer. While the provider reports Bottom, the
 * hook rewrites every z-order change in WM_WINDOWPOSCHANGING to HWND_BOTTOM. The provider is
 * called again on each such message, so changing the value it returns takes effect on the next
 * z-order move.
 */
namespace FenveVex.Theming.Native;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

/// <summary>
/// Applies window layering. Top uses HWND_TOPMOST; Bottom uses HWND_BOTTOM and
/// intercepts WM_WINDOWPOSCHANGING so activation cannot pull it upward.
/// </summary>
public static class WindowLayerHelper
{
    private const int WmWindowPosChanging = 0x0046;
    private const uint SwpNoZOrder = 0x0004;

    private static readonly IntPtr HwndBottom = new(1); // HWND_BOTTOM

    /// <summary>
    /// ConditionalWeakTable does not keep a window alive. Its entry goes away when the window is
    /// collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, Func<WindowLayer>> Providers = new();

    public static string ToKey(WindowLayer layer) => layer switch
    {
        WindowLayer.Top => "top",
        WindowLayer.Bottom => "bottom",
        _ => "normal"
    };

    /// <summary>
    /// Matching ignores case and surrounding whitespace, and accepts several aliases for each
    /// layer. Blank or unknown keys return the fallback.
    /// </summary>
    public static WindowLayer Parse(string? key, WindowLayer fallback = WindowLayer.Normal)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return fallback;
        }
        return key.Trim().ToLowerInvariant() switch
        {
            "top" or "topmost" or "alwaysontop" => WindowLayer.Top,
            "desktop" or "bottom" or "back" => WindowLayer.Bottom,
            "normal" => WindowLayer.Normal,
            _ => fallback
        };
    }

    /// <summary>Attaches to a window and applies the requested layer once its handle exists.</summary>
    public static void Attach(Window window, Func<WindowLayer> layerProvider)
    {
        // ConditionalWeakTable.Add throws when the key already exists, so the old entry is removed
        // first. Calling Attach again replaces the provider.
        Providers.Remove(window);
        Providers.Add(window, layerProvider);

        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            Install(window, layerProvider);
        }
        else
        {
            // Without a handle, installing waits until SourceInitialized, when the handle has been
            // created.
            window.SourceInitialized += (_, _) => Install(window, layerProvider);
        }
    }

    public static void Apply(Window window, WindowLayer layer)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            // Before a handle exists, only WPF Topmost can be set. Bottom takes effect when
            // Install later calls Apply.
            window.Topmost = layer == WindowLayer.Top;
            return;
        }

        var insertAfter = layer switch
        {
            WindowLayer.Top => NativeMethods.HwndTopmost,
            WindowLayer.Bottom => HwndBottom,
            _ => NativeMethods.HwndNotTopmost
        };

        // WPF Topmost must stay false for bottom/normal so it releases prior HWND_TOPMOST.
        if (window.Topmost != (layer == WindowLayer.Top))
        {
            window.Topmost = layer == WindowLayer.Top;
        }

        NativeMethods.SetWindowPos(hwnd, insertAfter, 0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
    }

    private static void Install(Window window, Func<WindowLayer> layerProvider)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        // The provider is read once here. After that, the hook reads it again on each z-order
        // change.
        Apply(window, layerProvider());
    }

    /// <summary>
    /// Mirrors the native WINDOWPOS structure field for field. Sequential layout is needed so
    /// PtrToStructure and StructureToPtr read and write the message's memory correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowPos
    {
        public IntPtr hwnd;
        public IntPtr hwndInsertAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages return zero without setting handled, so WPF and the default window
        // procedure process them normally.
        if (msg != WmWindowPosChanging)
        {
            return IntPtr.Zero;
        }

        try
        {
            var source = HwndSource.FromHwnd(hwnd);
            if (source?.RootVisual is not Window window || !Providers.TryGetValue(window, out var provider))
            {
                return IntPtr.Zero;
            }

            if (provider() != WindowLayer.Bottom)
            {
                return IntPtr.Zero;
            }

            var pos = Marshal.PtrToStructure<WindowPos>(lParam);
            // Only moves that change the z-order are rewritten. The modified structure is written
            // back into lParam, which is what the system reads after the hook returns.
            if ((pos.flags & SwpNoZOrder) == 0)
            {
                pos.hwndInsertAfter = HwndBottom;
                Marshal.StructureToPtr(pos, lParam, false);
            }
        }
        catch
        {
            // Never let layering interfere with normal window operation.
        }
        // Handled is never set, so the message continues through normal processing carrying the
        // rewritten insert-after value.
        return IntPtr.Zero;
    }
}
