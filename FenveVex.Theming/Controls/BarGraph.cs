/*
 * Draws one or two numeric series as thin bars packed against the right edge, so the newest value
 * sits at the far right. Every property is registered with AffectsRender, so assigning any of them
 * schedules a redraw through OnRender. OnRender works out the vertical scale, the brushes and the
 * slot geometry, shrinks the data with Downsample when Capacity needs more values per bar, and
 * then calls DrawSeries once per series. Whenever SecondaryValues is non-null, the baseline moves
 * to mid-height: the primary series grows upward from it and the secondary series grows downward.
 */
namespace FenveVex.Theming.Controls;

using System.Windows;
using System.Windows.Media;

/// <summary>
/// Renders a sequence of values as rectangles growing upward from a baseline,
/// optionally with a second, downward-growing series (mirrored bar graph).
/// </summary>
public sealed class BarGraph : FrameworkElement
{
    /// <summary>
    /// The array is stored by reference. Assigning the same instance again is not a change, so
    /// changing its elements in place does not trigger a redraw.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(double[]), typeof(BarGraph),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SecondaryValuesProperty =
        DependencyProperty.Register(nameof(SecondaryValues), typeof(double[]), typeof(BarGraph),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default of 0 turns on auto-scaling in OnRender. A positive value fixes the scale, and
    /// bars above it are clipped to full height.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(BarGraph),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BarBrushProperty =
        DependencyProperty.Register(nameof(BarBrush), typeof(Brush), typeof(BarGraph),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SecondaryBrushProperty =
        DependencyProperty.Register(nameof(SecondaryBrush), typeof(Brush), typeof(BarGraph),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// OnRender raises this to at least 1. Gap below is floored at 0. Both are replaced by computed
    /// values when Capacity is positive.
    /// </summary>
    public static readonly DependencyProperty BarWidthProperty =
        DependencyProperty.Register(nameof(BarWidth), typeof(double), typeof(BarGraph),
            new FrameworkPropertyMetadata(2.5, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(BarGraph),
            new FrameworkPropertyMetadata(1.5, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Maximum number of slots; older values are discarded. 0 means "fit to width".</summary>
    public static readonly DependencyProperty CapacityProperty =
        DependencyProperty.Register(nameof(Capacity), typeof(int), typeof(BarGraph),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public int Capacity
    {
        get => (int)GetValue(CapacityProperty);
        set => SetValue(CapacityProperty, value);
    }

    public double[]? Values
    {
        get => (double[]?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public double[]? SecondaryValues
    {
        get => (double[]?)GetValue(SecondaryValuesProperty);
        set => SetValue(SecondaryValuesProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public Brush? BarBrush
    {
        get => (Brush?)GetValue(BarBrushProperty);
        set => SetValue(BarBrushProperty, value);
    }

    public Brush? SecondaryBrush
    {
        get => (Brush?)GetValue(SecondaryBrushProperty);
        set => SetValue(SecondaryBrushProperty, value);
    }

    public double BarWidth
    {
        get => (double)GetValue(BarWidthProperty);
        set => SetValue(BarWidthProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    /// <summary>
    /// Takes all of the finite space it is offered. It falls back to 200 by 60 only on an axis that
    /// is infinite, such as inside a StackPanel or ScrollViewer.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width;
        var height = double.IsInfinity(availableSize.Height) ? 60 : availableSize.Height;
        return new Size(width, height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Below 4 pixels on either axis nothing is drawn at all, not even the transparent
        // background.
        if (width < 4 || height < 4)
        {
            return;
        }

        // Filling the whole area with a transparent brush makes all of it hit-testable, including
        // the empty space between and above the bars.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

        var values = Values ?? Array.Empty<double>();
        var secondary = SecondaryValues;
        // Mirroring depends only on SecondaryValues being non-null. An empty secondary array still
        // halves the height available to the primary bars.
        var mirrored = secondary is not null;

        var max = Maximum;
        // A Maximum of zero or less auto-scales to the largest finite value of both series, so a NaN
        // or infinite sample cannot spoil the scale. All-zero or empty data scales to 1.
        if (max <= 0)
        {
            max = 0;
            foreach (var value in values)
            {
                if (double.IsFinite(value)) max = Math.Max(max, value);
            }
            if (secondary is not null)
            {
                foreach (var value in secondary)
                {
                    if (double.IsFinite(value)) max = Math.Max(max, value);
                }
            }
            if (max <= 0)
            {
                max = 1;
            }
        }

        // Each brush falls back first to an explicit property, then to a resource found from this
        // element upward, and then to a fixed system brush.
        var primary = BarBrush ?? TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
        var barBrush = SecondaryBrush ?? TryFindResource("SecondarySeriesBrush") as Brush ?? Brushes.Gray;

        var barWidth = Math.Max(1, BarWidth);
        var step = barWidth + Math.Max(0, Gap);
        // The gap is added to the width because the last bar needs no trailing gap. With width
        // 100, BarWidth 2.5 and Gap 1.5, step is 4 and the slot count is floor(101.5 / 4) = 25.
        var slots = Math.Max(1, (int)Math.Floor((width + Math.Max(0, Gap)) / step));

        if (Capacity > 0)
        {
            // Fit a history right-aligned and scaled to the element.
            var maxSlots = Math.Max(1, (int)Math.Floor(width / 3.5));
            var perBar = Math.Max(1, (int)Math.Ceiling(Capacity / (double)maxSlots));
            slots = Math.Max(1, (int)Math.Ceiling(Capacity / (double)perBar));
            step = width / slots;
            barWidth = Math.Max(1, step * 0.6);

            if (perBar > 1)
            {
                // Each group of perBar samples collapses to its largest finite value. This keeps
                // short spikes visible when the history is wider than the element.
                values = Downsample(values, perBar);
                if (secondary is not null)
                {
                    secondary = Downsample(secondary, perBar);
                }
            }
        }

        // In mirrored mode each direction gets half the height. One pixel is kept back from the
        // span so a full bar stays inside the element.
        var baseline = mirrored ? height / 2 : height;
        var span = mirrored ? height / 2 - 1 : height - 1;

        DrawSeries(dc, values, slots, width, step, barWidth, baseline, span, max, primary, upward: true);
        if (secondary is not null)
        {
            DrawSeries(dc, secondary, slots, width, step, barWidth, baseline, span, max, barBrush, upward: false);
        }
    }

    /// <summary>
    /// Groups are cut from the end of the array backward, so only the oldest group can be short.
    /// For 7 values with perBar 3 the groups are [4,7), [1,4) and [0,1). Because each group's
    /// maximum starts at 0, a group made only of negative or non-finite values yields 0. Empty
    /// input and perBar of 1 or less return the same array unchanged.
    /// </summary>
    private static double[] Downsample(double[] values, int perBar)
    {
        if (values.Length == 0 || perBar <= 1)
        {
            return values;
        }

        var outLength = (int)Math.Ceiling(values.Length / (double)perBar);
        var result = new double[outLength];
        var end = values.Length;
        for (var slot = outLength - 1; slot >= 0; slot--)
        {
            var start = Math.Max(0, end - perBar);
            var max = 0d;
            for (var i = start; i < end; i++)
            {
                var value = values[i];
                if (!double.IsNaN(value) && !double.IsInfinity(value) && value > max)
                {
                    max = value;
                }
            }
            result[slot] = max;
            end = start;
        }
        return result;
    }

    private static void DrawSeries(
        DrawingContext dc,
        double[] values,
        int slots,
        double width,
        double step,
        double barWidth,
        double baseline,
        double span,
        double max,
        Brush brush,
        bool upward)
    {
        // Only the newest values that fit are drawn. Older entries beyond the slot count are
        // skipped, not compressed.
        var count = Math.Min(values.Length, slots);
        var start = values.Length - count;

        for (var i = 0; i < count; i++)
        {
            var value = values[start + i];
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
            {
                value = 0;
            }

            // Always draw at least a 1px sliver so the idle line is visible.
            var barHeight = Math.Max(1, Math.Min(1, value / max) * span);
            // Bar i sits (count - i) steps from the right edge and is pushed right by the leftover
            // step - barWidth. The last bar therefore starts at width - barWidth and ends exactly
            // on the right edge.
            var x = width - (count - i) * step + (step - barWidth);
            // An upward bar ends at the baseline. A downward bar starts at the baseline and
            // extends below it.
            var y = upward ? baseline - barHeight : baseline;
            dc.DrawRectangle(brush, null, new Rect(x, y, barWidth, barHeight));
        }
    }
}
