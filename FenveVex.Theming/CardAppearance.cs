using System;
using System.Windows;
using System.Windows.Media;

namespace FenveVex.Theming;

/// <summary>
/// Applies the card appearance: refills the panel/section brush keys on a scope with the theme's
/// colours faded by card opacity.
///
/// <para>
/// The theme ships the resolved colours as companion keys (<c>SectionBackgroundColor</c>/<c>SectionBorderColor</c>
/// and <c>PanelBackgroundColor</c>/<c>PanelBorderColor</c>). New frozen brushes built from colour x opacity
/// are placed in the scope's own resources, so the shipped brushes are never mutated.
/// </para>
/// </summary>
public static class CardAppearance
{
    public const string CardBackgroundKey = "CardBackgroundBrush";
    public const string CardBorderKey = "CardBorderBrush";
    public const string SectionBackgroundKey = "CardSectionBrush";
    public const string SectionBorderKey = "CardSectionBorderBrush";

    /// <summary>
    /// Refills the four chrome brushes for a card at the given opacity (0..1):
    /// <list type="bullet">
    /// <item><description><b>Frame on</b>: panel background and border fade from theme default to
    /// transparent; section chrome keeps the theme tint, faded.</description></item>
    /// <item><description><b>Frame off</b>: the background becomes a near-transparent black when
    /// <paramref name="keepHitTest"/> is set (hit-testing goes by alpha), otherwise transparent; the
    /// border goes fully transparent; section chrome is blended over the panel background first and
    /// its border uses the faded panel border.</description></item>
    /// </list>
    /// </summary>
    public static void Apply(FrameworkElement scope, double opacity, bool showFrame, bool keepHitTest = true)
    {
        if (scope is null) throw new ArgumentNullException(nameof(scope));
        // A NaN opacity counts as fully opaque; anything else is clamped to 0..1.
        opacity = Math.Clamp(double.IsNaN(opacity) ? 1.0 : opacity, 0, 1);

        // These fallbacks apply only when neither the scope nor the application resolves the key
        // to a Color.
        Color panel = ColorOf(scope, "PanelBackgroundColor", Color.FromArgb(242, 28, 28, 32));
        Color panelBorder = ColorOf(scope, "PanelBorderColor", Color.FromArgb(46, 255, 255, 255));
        Color section = ColorOf(scope, "SectionBackgroundColor", Color.FromArgb(15, 255, 255, 255));
        Color sectionBorder = ColorOf(scope, "SectionBorderColor", Color.FromArgb(10, 255, 255, 255));

        // Minimum alpha that keeps the card hit-testable.
        byte hit = keepHitTest ? (byte)1 : (byte)0;

        Color background, border, sec, secBorder;
        if (showFrame)
        {
            background = Fade(panel, opacity, hit);
            border = Fade(panelBorder, opacity, 0);
            sec = Fade(section, opacity, 0);
            secBorder = Fade(sectionBorder, opacity, 0);
        }
        else
        {
            background = keepHitTest
                ? Color.FromArgb(1, 0, 0, 0)
                : Colors.Transparent;
            border = Colors.Transparent;
            // With the frame off the panel background is transparent, so the section tint is
            // pre-blended over the panel colour to keep its look. With the defaults, 15-alpha
            // white over 242-alpha dark gives about alpha 243 before fading.
            sec = Fade(Over(section, panel), opacity, hit);
            // The section border borrows the panel border at 70% of the card opacity.
            secBorder = Fade(panelBorder, opacity * 0.7, 0);
        }

        Set(scope, CardBackgroundKey, background);
        Set(scope, CardBorderKey, border);
        Set(scope, SectionBackgroundKey, sec);
        Set(scope, SectionBorderKey, secBorder);
    }

    private static void Set(FrameworkElement scope, string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        // This is written to the scope's own dictionary, so it shadows the theme brush for this
        // scope's descendants only.
        scope.Resources[key] = brush;
    }

    private static Color ColorOf(FrameworkElement scope, string key, Color fallback)
        => (scope.TryFindResource(key) ?? Application.Current?.TryFindResource(key)) is Color c ? c : fallback;

    /// <summary>Scales alpha by opacity, keeping at least the given floor.</summary>
    private static Color Fade(Color c, double factor, byte minAlpha)
        => Color.FromArgb(Math.Max((byte)Math.Round(c.A * Math.Clamp(factor, 0, 1)), minAlpha), c.R, c.G, c.B);

    /// <summary>Straight-alpha over-blend: <paramref name="top"/> above <paramref name="bottom"/>.</summary>
    private static Color Over(Color top, Color bottom)
    {
        double ta = top.A / 255.0, ba = bottom.A / 255.0;
        double outA = ta + ba * (1 - ta);
        byte Mix(byte t, byte b) => (byte)Math.Round((t * ta + b * ba * (1 - ta)) / outA);
        // When both colours are fully transparent, outA is 0; this guard avoids dividing by it in
        // Mix.
        return outA <= 0
            ? Colors.Transparent
            : Color.FromArgb((byte)Math.Round(outA * 255.0), Mix(top.R, bottom.R), Mix(top.G, bottom.G), Mix(top.B, bottom.B));
    }
}
