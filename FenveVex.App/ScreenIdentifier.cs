/*
 * Shows a borderless, top-most, non-activating label window centered in the work area of each
 * given monitor, then closes them all when a shared timer fires. Open and _timer are static, so
 * each Show call first closes the previous set and replaces the timer. Clicking a label closes
 * only that one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FenveVex.Theming.Native;

namespace FenveVex.App;

// Big number labels popped up in the middle of each display for a couple of
// seconds — the answer to "which physical monitor is which number?". One
// frameless window per screen, top-most, no taskbar entry, never takes focus.
internal static class ScreenIdentifier
{
    /// <summary>
    /// Holds the windows now shown, and each window removes itself on Closed.
    /// </summary>
    private static readonly List<Window> Open = new();
    private static DispatcherTimer? _timer;

    public static void Show(IEnumerable<(MonitorDescriptor Monitor, string Label)> screens, double seconds = 2.5)
    {
        CloseAll();

        foreach (var (monitor, label) in screens)
        {
            var work = monitor.WorkAreaDip;
            var text = new TextBlock
            {
                Text = label,
                FontSize = 30,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = Math.Max(200, work.Width * 0.7)
            };
            // The font is bound by reference to the UiFont resource, so it follows that resource.
            text.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");

            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                // Provisional position; re-centered once the content is measured.
                Left = work.Left + work.Width / 2 - 150,
                Top = work.Top + work.Height / 2 - 50,
                Content = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(230, 22, 22, 26)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(18),
                    Padding = new Thickness(36, 22, 36, 22),
                    Child = text
                }
            };

            window.Loaded += (_, _) =>
            {
                // Centers the window using its measured size: work Left 0, Width 1920 and
                // ActualWidth 400 give Left 760.
                window.Left = work.Left + (work.Width - window.ActualWidth) / 2;
                window.Top = work.Top + (work.Height - window.ActualHeight) / 2;
            };
            window.MouseDown += (_, _) => window.Close();
            Open.Add(window);
            window.Closed += (_, _) => Open.Remove(window);
            window.Show();
        }

        // Stopping the old timer keeps its tick from closing the new labels early.
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        _timer.Tick += (_, _) =>
        {
            // The timer is stopped inside Tick, so it fires only once.
            _timer?.Stop();
            CloseAll();
        };
        _timer.Start();
    }

    private static void CloseAll()
    {
        // Iterates over a copy because each Close runs the Closed handler, which removes that
        // window from Open.
        foreach (var window in Open.ToArray()) window.Close();
        Open.Clear();
    }
}
