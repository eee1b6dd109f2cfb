using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace FenveVex.Widgets.Controls;

/// <summary>
/// A ring whose arc fills clockwise from the top to <see cref="Percent"/> (0–100), with
/// <see cref="InnerText"/> in its centre and <see cref="CaptionText"/> below it.
/// </summary>
public sealed class RingGauge : FrameworkElement
{
    public static readonly DependencyProperty PercentProperty =
        DependencyProperty.Register(nameof(Percent), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty InnerTextProperty =
        DependencyProperty.Register(nameof(InnerText), typeof(string), typeof(RingGauge),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CaptionTextProperty =
        DependencyProperty.Register(nameof(CaptionText), typeof(string), typeof(RingGauge),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public string InnerText
    {
        get => (string)GetValue(InnerTextProperty);
        set => SetValue(InnerTextProperty, value);
    }

    public string CaptionText
    {
        get => (string)GetValue(CaptionTextProperty);
        set => SetValue(CaptionTextProperty, value);
    }

    private const double Thickness = 5, CaptionHeight = 16;

    protected override Size MeasureOverride(Size availableSize) => new(64, 64 + CaptionHeight);

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight - CaptionHeight);
        if (size < 2 * Thickness) return;
        var center = new Point(ActualWidth / 2, size / 2);
        var radius = size / 2 - Thickness / 2;

        var track = TryFindResource("TrackBrush") as Brush ?? Brushes.DimGray;
        var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
        var text = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.White;
        var caption = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.LightGray;

        dc.DrawEllipse(null, new Pen(track, Thickness), center, radius, radius);
        var fraction = Math.Clamp(double.IsNaN(Percent) ? 0 : Percent, 0, 100) / 100;
        if (fraction >= 0.999)
            dc.DrawEllipse(null, new Pen(accent, Thickness), center, radius, radius);
        else if (fraction > 0)
        {
            var angle = fraction * 2 * Math.PI;
            var start = new Point(center.X, center.Y - radius);
            var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
            var arc = new StreamGeometry();
            using (var g = arc.Open())
            {
                g.BeginFigure(start, false, false);
                g.ArcTo(end, new Size(radius, radius), 0, fraction > 0.5, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, new Pen(accent, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, arc);
        }

        DrawCentred(dc, InnerText, size / 4.5, FontWeights.SemiBold, text, center);
        DrawCentred(dc, CaptionText, 10, FontWeights.Normal, caption, new Point(center.X, size + CaptionHeight / 2));
    }

    private void DrawCentred(DrawingContext dc, string value, double fontSize, FontWeight weight, Brush brush, Point center)
    {
        if (string.IsNullOrEmpty(value)) return;
        var font = TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI");
        var formatted = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(font, FontStyles.Normal, weight, FontStretches.Normal), Math.Max(6, fontSize), brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(formatted, new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2));
    }
}
