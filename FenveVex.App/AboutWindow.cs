/*
 * Builds the About dialog entirely in code: a fixed-width, non-resizable window centred on screen,
 * whose height follows a column of wrapped text lines and a Close button. Every colour is a
 * dynamic resource reference, so the text and backdrop take whatever brushes the current theme has
 * placed in the resources.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FenveVex.App;

/// <summary>About DeskStats: name, version and the data credits.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        Title = "About DeskStats";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "WindowBackdropBrush");

        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);
        var layout = new StackPanel { Margin = new Thickness(24) };
        layout.Children.Add(Text("DeskStats", 20, "TextPrimaryBrush"));
        layout.Children.Add(Text($"Version {version.ToString(3)}", 13, "TextSecondaryBrush"));
        layout.Children.Add(Text("Desktop widgets for your PC's hardware, time and weather.", 13, "TextPrimaryBrush"));
        layout.Children.Add(Text("Weather data by Open-Meteo.com (CC BY 4.0).", 11, "TextTertiaryBrush"));
        // Setting both IsDefault and IsCancel makes Enter and Escape each click this button, so
        // either key closes the window.
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 18, 0, 0), IsDefault = true, IsCancel = true };
        close.Click += (_, _) => Close();
        layout.Children.Add(close);
        Content = layout;
    }

    /// <summary>
    /// Each line is a wrapping text block with an 8-DIP gap below it; the foreground is bound by
    /// resource key, so a theme change while the window is open recolours it.
    /// </summary>
    private static TextBlock Text(string text, double size, string brushKey)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }
}
