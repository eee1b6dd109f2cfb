/*
 * A panel that lays its visible children out in equal-width columns, placing each child at the
 * bottom of the shortest column. Layout computes one rectangle per non-collapsed child into _slots
 * and updates ColumnCount. MeasureOverride calls it while measuring the children, and
 * ArrangeOverride reuses the stored rectangles in the same child order. Full-row children split
 * the sequence into bands. When a band ends, the slots in the shorter columns are stretched and
 * shifted so every column ends level with the tallest.
 */
namespace FenveVex.Theming.Controls;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Packs its children into as many equal-width columns as the width allows
/// (at least <see cref="MinColumnWidth"/> each, at most <see cref="MaxColumns"/>),
/// assigning each child to the currently shortest column, while preserving:
///   - the dependency-object identity of the children (bindings, template selectors,
///     behaviours keep working), and
///   - the catalog order via assignment order: slots are produced strictly in
///     child-index order, so column assignment is deterministic for a given width
///     and child list.
/// Children attached with <see cref="FullRowProperty"/> = true span all columns and
/// are laid out before any subsequent packed child.
/// </summary>
public sealed class ResponsiveColumns : Panel
{
    /// <summary>
    /// Layout raises this to at least 80. When the available width is infinite, MeasureOverride
    /// uses the raw value as the width.
    /// </summary>
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(ResponsiveColumns),
            new FrameworkPropertyMetadata(264d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Values below 1 behave as 1. The column count is also limited by UsefulColumns.
    /// </summary>
    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(ResponsiveColumns),
            new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ColumnGapProperty =
        DependencyProperty.Register(nameof(ColumnGap), typeof(double), typeof(ResponsiveColumns),
            new FrameworkPropertyMetadata(8d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// AffectsParentMeasure makes toggling this on a child re-measure the panel.
    /// </summary>
    public static readonly DependencyProperty FullRowProperty =
        DependencyProperty.RegisterAttached("FullRow", typeof(bool), typeof(ResponsiveColumns),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static bool GetFullRow(DependencyObject element) => (bool)element.GetValue(FullRowProperty);

    public static void SetFullRow(DependencyObject element, bool value) => element.SetValue(FullRowProperty, value);

    /// <summary>Column count chosen by the most recent measure/arrange (1 before first layout).</summary>
    public int ColumnCount { get; private set; } = 1;

    /// <summary>
    /// Counts the visible children that are not full-row and clamps that count to between 1 and
    /// MaxColumns. Two such children therefore never get three columns, even on a wide panel.
    /// </summary>
    public int UsefulColumns => Math.Clamp(FlowingChildren(), 1, Math.Max(1, MaxColumns));

    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public int MaxColumns
    {
        get => (int)GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    public double ColumnGap
    {
        get => (double)GetValue(ColumnGapProperty);
        set => SetValue(ColumnGapProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? MinColumnWidth : availableSize.Width;
        var height = Layout(width, measure: true);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // If the arranged width differs from the measured width (rare, but
        // possible with strict parents), recompute positions at the real width.
        if (_slots.Count == 0 || Math.Abs(_slots.Max(s => s.Right) - finalSize.Width) > 0.5)
        {
            Layout(finalSize.Width, measure: false);
        }

        // The slot index only advances for non-collapsed children. This matches Layout, which adds
        // exactly one slot per such child in child order.
        var slot = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }

            if (slot < _slots.Count)
            {
                child.Arrange(_slots[slot]);
            }
            slot++;
        }

        return finalSize;
    }

    /// <summary>
    /// The rectangle at index n belongs to the n-th non-collapsed child. Only Layout writes this
    /// list, and each call clears it first.
    /// </summary>
    private readonly List<Rect> _slots = new();

    private int FlowingChildren()
    {
        var count = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility != Visibility.Collapsed && !GetFullRow(child))
            {
                count++;
            }
        }
        return count;
    }

    private double Layout(double width, bool measure)
    {
        _slots.Clear();
        var gap = Math.Max(0, ColumnGap);
        var minWidth = Math.Max(80, MinColumnWidth);

        // With width 600, gap 8 and minimum width 264: floor(608 / 272) = 2 columns, each (600 −
        // 8) / 2 = 296 wide.
        var fitCols = (int)Math.Floor((width + gap) / (minWidth + gap));
        var columns = Math.Clamp(fitCols, 1, UsefulColumns);
        ColumnCount = columns;

        var colWidth = Math.Max(1, (width - gap * (columns - 1)) / columns);
        var heights = new double[columns];

        var bandSlots = new List<(int Index, int Column)>();

        // Ends the current band. Each column that received slots in the band and sits at least 0.5
        // below the tallest column shares the shortfall evenly among those slots. Each slot is
        // moved down by the extra already added above it. For example, heights of 300 and 200 with
        // two slots in the shorter column give each slot +50, and the second slot is also shifted
        // down 50. Columns with no slots in the band are left short. In a single-column layout
        // nothing is stretched.
        void CloseBand()
        {
            if (columns < 2 || bandSlots.Count == 0)
            {
                bandSlots.Clear();
                return;
            }

            var bandBottom = heights.Max();
            for (var column = 0; column < columns; column++)
            {
                var columnSlots = bandSlots.Where(s => s.Column == column).Select(s => s.Index).ToList();
                var filler = bandBottom - heights[column];
                if (columnSlots.Count > 0 && filler >= 0.5)
                {
                    var extra = filler / columnSlots.Count;
                    var offset = 0d;
                    foreach (var index in columnSlots)
                    {
                        var current = _slots[index];
                        _slots[index] = new Rect(current.X, current.Y + offset, current.Width, current.Height + extra);
                        offset += extra;
                    }
                    heights[column] = bandBottom;
                }
            }
            bandSlots.Clear();
        }

        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                if (measure)
                {
                    child.Measure(new Size(0, 0));
                }
                continue;
            }

            // A full-row child, or any child when there is only one column, first closes the band.
            // It is then placed below the tallest column, and every column height is reset to its
            // bottom edge.
            if (GetFullRow(child) || columns == 1)
            {
                CloseBand();
                var y = heights.Max();
                if (measure)
                {
                    child.Measure(new Size(width, double.PositiveInfinity));
                }
                var childHeight = child.DesiredSize.Height;
                _slots.Add(new Rect(0, y, width, childHeight));
                for (var i = 0; i < columns; i++)
                {
                    heights[i] = y + childHeight;
                }
                continue;
            }

            // Picks the shortest column. A column must be more than 0.5 shorter to win, so
            // near-ties go to the leftmost column.
            var column = 0;
            for (var i = 1; i < columns; i++)
            {
                if (heights[i] < heights[column] - 0.5)
                {
                    column = i;
                }
            }

            if (measure)
            {
                // Children get unlimited height, and their desired height becomes the slot height
                // before any band stretching.
                child.Measure(new Size(colWidth, double.PositiveInfinity));
            }

            var desired = child.DesiredSize.Height;

            // Records the slot index and its column so CloseBand can stretch this slot later.
            bandSlots.Add((_slots.Count, column));
            _slots.Add(new Rect(column * (colWidth + gap), heights[column], colWidth, desired));
            heights[column] += desired;
        }

        CloseBand();

        // The panel height is the bottom of the tallest column after the final band has been
        // closed.
        return heights.Length == 0 ? 0 : heights.Max();
    }
}
