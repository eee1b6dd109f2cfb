using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace FenveVex.Theming.Native;

/// <summary>
/// Routes the mouse wheel the way the user expects it: to the scrollable element under the pointer, not the thing
/// that has keyboard focus, with a fallback scroll viewer when nothing under the pointer can scroll.
///
/// Done at OS level (a low-level mouse hook plus <c>WindowFromPoint</c>) rather than with WPF tunnelling. The hook
/// is only installed while the pointer is over the window and removed when it leaves or the window closes.
/// </summary>
public sealed class HoverWheelScroll : IDisposable
{
    private const int WhMouseLl = 14;
    private const int WmMouseWheel = 0x020A;
    private const uint GaRoot = 2;

    private readonly Window _window;
    private readonly ScrollViewer _fallback;
    /// <summary>
    /// The delegate is kept in a field so the garbage collector does not collect it while the
    /// native hook still calls it.
    /// </summary>
    private readonly LowLevelMouseProc _proc;
    private nint _hook;
    private nint _hwnd;
    private bool _disposed;

    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MsllHookStruct { public NativePoint Pt; public uint MouseData; public uint Flags; public uint Time; public nint ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(NativePoint point);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? moduleName);

    private HoverWheelScroll(Window window, ScrollViewer fallback)
    {
        _window = window;
        _fallback = fallback;
        _proc = HookProc;
        window.MouseEnter += (_, _) => Install();
        window.MouseLeave += (_, _) => Uninstall();
        window.Closed += (_, _) => Dispose();
    }

    public static HoverWheelScroll Attach(Window window, ScrollViewer fallback)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(fallback);
        return new HoverWheelScroll(window, fallback);
    }

    private void Install()
    {
        if (_hook != nint.Zero || _disposed)
            return;
        // Before the window has a handle no hook is set; the next MouseEnter tries again.
        _hwnd = new WindowInteropHelper(_window).Handle;
        if (_hwnd == nint.Zero)
            return;
        // Thread id 0 with the module handle makes a low-level hook, called for all wheel input on
        // the desktop.
        _hook = SetWindowsHookEx(WhMouseLl, _proc, GetModuleHandle(null), 0);
    }

    private void Uninstall()
    {
        if (_hook == nint.Zero)
            return;
        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
    }

    private nint HookProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && wParam == WmMouseWheel)
        {
            try
            {
                var s = Marshal.PtrToStructure<MsllHookStruct>(lParam);
                var hit = WindowFromPoint(s.Pt);
                // Comparing the root window means child native windows inside this window also
                // count as under the pointer.
                var root = hit == nint.Zero ? nint.Zero : GetAncestor(hit, GaRoot);
                if (root == _hwnd)
                {
                    // The wheel delta is the signed high word of the mouse data; one notch is 120.
                    var delta = (short)((uint)s.MouseData >> 16);
                    if (ScrollAt(s.Pt, delta))
                        return 1;
                }
                else
                {
                    // Pointer left the window through a path MouseLeave did not report (e.g. an OS drag).
                    _window.Dispatcher.BeginInvoke(Uninstall);
                }
            }
            catch
            {
                // Never let a hook fault break the wheel system-wide.
            }
        }

        // Wheel events not handled here, and all other mouse events, go on to the next hook.
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private bool ScrollAt(NativePoint screenPx, int delta)
    {
        if (delta == 0)
            return false;

        // WindowFromPoint returns physical pixels; the window works in DIP.
        var local = _window.PointFromScreen(new Point(screenPx.X, screenPx.Y));
        // The fallback viewer is used only when it can scroll; otherwise the wheel is passed on.
        var target = FindScrollable(local) ?? (_fallback.ScrollableHeight > 0 ? _fallback : null);
        if (target is null)
            return false;

        var lines = SystemParameters.WheelScrollLines > 0 ? SystemParameters.WheelScrollLines : 3;
        // One notch at three lines scrolls 3 times 16, i.e. 48 units; a positive delta scrolls up.
        // Content (item-based) scrolling measures the offset in items, so there a line is one item.
        var offset = delta / 120.0 * lines * (target.CanContentScroll ? 1 : 16);
        target.ScrollToVerticalOffset(Math.Clamp(target.VerticalOffset - offset, 0, target.ScrollableHeight));
        return true;
    }

    /// <summary>
    /// Nearest scrollable ancestor of the element under the point, within this window. Walks visual parents through
    /// 2D and 3D visuals and logical parents for everything else.
    /// </summary>
    private ScrollViewer? FindScrollable(Point local)
    {
        var hit = VisualTreeHelper.HitTest(_window, local);
        DependencyObject? node = hit?.VisualHit;
        while (node is not null)
        {
            if (node is ScrollViewer { ScrollableHeight: > 0 } sv)
                return sv;
            // Content elements that are not visuals have no visual parent, so the walk switches to
            // the logical tree for them.
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return null;
    }

    /// <summary>
    /// Dispose removes the hook for good; the window event handlers remain attached but no longer
    /// install it.
    /// </summary>
    public void Dispose() { _disposed = true; Uninstall(); }
}
