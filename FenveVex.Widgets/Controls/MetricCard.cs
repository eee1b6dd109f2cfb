using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace FenveVex.Widgets.Controls;

/// <summary>
/// A compact card: caption, large value and sub-text, a bar for <see cref="Percent"/> (0–100),
/// and a sparkline of <see cref="History"/> (0–100 values, oldest first) while
/// <see cref="ShowHistory"/> is set.
/// </summary>
public sealed class MetricCard : FrameworkElement
{
    public static readonly DependencyProperty PercentProperty =
        DependencyProperty.Register(nameof(Percent), typeof(double), typeof(MetricCard),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CaptionTextProperty =
        DependencyProperty.Register(nameof(CaptionText), typeof(string), typeof(MetricCard),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValueTextProperty =
        DependencyProperty.Register(nameof(ValueText), typeof(string), typeof(MetricCard),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SubTextProperty =
        DependencyProperty.Register(nameof(SubText), typeof(string), typeof(MetricCard),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HistoryProperty =
        DependencyProperty.Register(nameof(History), typeof(double[]), typeof(MetricCard),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowHistoryProperty =
        DependencyProperty.Register(nameof(ShowHistory), typeof(bool), typeof(MetricCard),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public string CaptionText
    {
        get => (string)GetValue(CaptionTextProperty);
        set => SetValue(CaptionTextProperty, value);
    }

    public string ValueText
    {
        get => (string)GetValue(ValueTextProperty);
        set => SetValue(ValueTextProperty, value);
    }

    public string SubText
    {
        get => (string)GetValue(SubTextProperty);
        set => SetValue(SubTextProperty, value);
    }

    public double[]? History
    {
        get => (double[]?)GetValue(HistoryProperty);
        set => SetValue(HistoryProperty, value);
    }

    public bool ShowHistory
    {
        get => (bool)GetValue(ShowHistoryProperty);
        set => SetValue(ShowHistoryProperty, value);
    }

    private const double Pad = 8;

    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsInfinity(availableSize.Width) ? 140 : availableSize.Width, 96);

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width < 2 * Pad || height < 2 * Pad) return;

        var section = TryFindResource("CardSectionBrush") as Brush ?? Brushes.Transparent;
        var track = TryFindResource("TrackBrush") as Brush ?? Brushes.DimGray;
        var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
        var primary = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.White;
        var secondary = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.LightGray;

        dc.DrawRoundedRectangle(section, null, new Rect(0, 0, width, height), 6, 6);
        var caption = Text(CaptionText, 10, FontWeights.SemiBold, secondary);
        dc.DrawText(caption, new Point(Pad, Pad));
        var value = Text(ValueText, 20, FontWeights.SemiBold, primary);
        dc.DrawText(value, new Point(Pad, Pad + caption.Height));
        var sub = Text(SubText, 10, FontWeights.Normal, secondary);
        sub.MaxTextWidth = Math.Max(1, width - 2 * Pad);
        sub.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(sub, new Point(Pad, Pad + caption.Height + value.Height));

        // The percent bar runs along the bottom edge; the sparkline sits just above it.
        var barTop = height - Pad - 3;
        var fraction = Math.Clamp(double.IsNaN(Percent) ? 0 : Percent, 0, 100) / 100;
        dc.DrawRoundedRectangle(track, null, new Rect(Pad, barTop, width - 2 * Pad, 3), 1.5, 1.5);
        dc.DrawRoundedRectangle(accent, null, new Rect(Pad, barTop, (width - 2 * Pad) * fraction, 3), 1.5, 1.5);

        var history = History;
        var graphTop = Pad + caption.Height + value.Height + sub.Height + 2;
        var graphHeight = barTop - 3 - graphTop;
        if (!ShowHistory || history is not { Length: > 1 } || graphHeight < 4) return;
        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            var step = (width - 2 * Pad) / (history.Length - 1);
            for (var i = 0; i < history.Length; i++)
            {
                var point = new Point(Pad + i * step, graphTop + graphHeight * (1 - Math.Clamp(history[i], 0, 100) / 100));
                if (i == 0) g.BeginFigure(point, false, false); else g.LineTo(point, true, false);
            }
        }
        dc.DrawGeometry(null, new Pen(accent, 1.2), line);
    }

    private FormattedText Text(string value, double size, FontWeight weight, Brush brush)
        => new(value ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
