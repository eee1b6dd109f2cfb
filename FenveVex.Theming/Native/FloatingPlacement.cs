using System.Windows;

namespace FenveVex.Theming.Native;

/// <summary>
/// Pure placement logic for floating cards: fit a dropped card without overlap, find the monitor the pointer is on,
/// shrink-to-fit packing of a whole page, restoring a card's position on a monitor and the first-run arrangement.
/// No WPF references beyond geometry types, so it is deterministic under test.
/// </summary>
public static class FloatingPlacement
{
    /// <summary>Spacing between cards at full size.</summary>
    public const double Gap = 20;

    /// <summary>Inset of a widget's visible card inside its tile at full size.</summary>
    public const double WidgetInset = 10;

    /// <summary>
    /// Distance kept between every card and the edges of the work area; each placement routine
    /// first shrinks the area by this on all sides.
    /// </summary>
    public const double Margin = 16;

    /// <summary>
    /// Places a dropped card inside the work area without touching the fixed cards. Tries the pointer position first,
    /// then the nearest position beside a fixed card or an area edge; when nothing fits, the card is shrunk in 10 %
    /// steps down to half size. Returns an empty rect when even that cannot be reached.
    /// </summary>
    public static (Rect Rect, double Scale) FitDropped(Rect work, Size size, Point wanted,
        IReadOnlyList<Rect> fixedCards, Thickness padding, double currentScale = 1)
    {
        var area = work;
        area.Inflate(-Margin, -Margin);
        // Each padding side is clamped to 0..100, so the gap between two cards is the sum of both
        // sides, at most 200.
        var gapX = Math.Clamp(padding.Left, 0, 100) + Math.Clamp(padding.Right, 0, 100);
        var gapY = Math.Clamp(padding.Top, 0, 100) + Math.Clamp(padding.Bottom, 0, 100);
        var scale = 1.0;
        while (scale >= 0.5)
        {
            var width = Math.Ceiling(size.Width * scale);
            var height = Math.Ceiling(size.Height * scale);
            if (width <= area.Width && height <= area.Height)
            {
                // The dropped card is tested by its visible part; fixed cards keep their gap around them.
                var inset = WidgetInset * currentScale * scale;
                bool Fits(Rect candidate)
                {
                    if (!area.Contains(candidate))
                        return false;

                    candidate.Inflate(-inset, -inset);
                    return fixedCards.All(card =>
                    {
                        // Fixed cards are grown by the gap less a quarter unit, so a candidate
                        // placed exactly one gap away counts as free despite rounding.
                        card.Inflate(Math.Max(0, gapX - .25), Math.Max(0, gapY - .25));
                        return !card.IntersectsWith(candidate);
                    });
                }

                // The pointer position is clamped so the card at its current size lies inside the
                // area; a pointer off the area still yields a candidate.
                var preferred = new Point(Math.Clamp(wanted.X, area.Left, area.Right - width), Math.Clamp(wanted.Y, area.Top, area.Bottom - height));
                var placed = new Rect(preferred, new Size(width, height));
                if (Fits(placed))
                    return (placed, scale);

                // Candidate positions beside every fixed card and at the area edges, nearest to the pointer first.
                var xs = fixedCards.SelectMany(r => new[] { r.Left - gapX - width + inset, r.Right + gapX - inset })
                    .Append(preferred.X).Append(area.Left).Append(area.Right - width).Distinct();
                var ys = fixedCards.SelectMany(r => new[] { r.Top - gapY - height + inset, r.Bottom + gapY - inset })
                    .Append(preferred.Y).Append(area.Top).Append(area.Bottom - height).Distinct();
                // Every x is paired with every y, so the candidate count grows with the square of
                // the fixed card count.
                var near = xs.SelectMany(x => ys, (x, y) => new Rect(x, y, width, height))
                    .Where(Fits)
                    .OrderBy(r => (r.TopLeft - preferred).LengthSquared)
                    .ToArray();
                if (near.Length > 0)
                    return (near[0], scale);
            }

            // Scale runs 1, 0.9, 0.81 ... and the loop stops after 0.531, since the next step,
            // about 0.478, is below half size.
            scale *= .9;
        }

        // An empty rect with scale 1 signals that no size down to half fits; callers must check
        // for it.
        return (Rect.Empty, 1);
    }

    /// <summary>
    /// Bounds are turned from DIP into pixels with the monitor's own DPI, e.g. X 1920 at 144 DPI
    /// gives 2880; the first monitor that contains the point wins.
    /// </summary>
    public static MonitorDescriptor? MonitorForPointer(IReadOnlyList<MonitorDescriptor> monitors, Point pixelPointer)
        => monitors.FirstOrDefault(m =>
            new Rect(m.BoundsDip.X * m.DpiX / 96, m.BoundsDip.Y * m.DpiY / 96, m.PixelWidth, m.PixelHeight).Contains(pixelPointer));

    /// <summary>
    /// Fits a whole page into the work area at the largest uniform scale, shrinking in 10 % steps. Without anchored
    /// cards the cards are packed into columns from the right edge, tallest first. With anchored cards (<c>manual</c>)
    /// every card is placed at its preferred position, or the nearest free one beside an already placed card.
    /// Returns the bounds and the scale used.
    /// </summary>
    public static (Rect[] Bounds, double Scale) FitWithin(Rect work, IReadOnlyList<Size> sizes,
        IReadOnlyList<Point> preferred, Thickness? padding = null, IReadOnlyList<bool>? manual = null)
    {
        if (sizes.Count == 0)
            return (Array.Empty<Rect>(), 1);

        var area = work;
        area.Inflate(-Margin, -Margin);

        // Without padding, each side defaults to the widget inset, giving a gap of 20 between
        // cards.
        var cardPadding = padding ?? new Thickness(WidgetInset);
        var horizontalGap = Math.Clamp(cardPadding.Left, 0, 100) + Math.Clamp(cardPadding.Right, 0, 100);
        var verticalGap = Math.Clamp(cardPadding.Top, 0, 100) + Math.Clamp(cardPadding.Bottom, 0, 100);
        var scale = 1.0;
        // Shrinking stops once scale reaches 0.01 or less, so a page that never fits is still laid
        // out at that smallest scale.
        while (!TryShelfPack(scale, out var bounds) && scale > .01)
            scale *= .9;
        // Packing runs again because the loop's out value is scoped to its condition; the last run
        // matches the returned scale.
        TryShelfPack(scale, out var finalBounds);
        return (finalBounds, scale);

        bool TryShelfPack(double scale, out Rect[] bounds)
        {
            // Spacing between tiles is the page gap less the full-size gap scaled down, since each
            // tile already contains its own inset around the card.
            double horizontalSpacing = horizontalGap - Gap * scale, verticalSpacing = verticalGap - Gap * scale;
            bounds = new Rect[sizes.Count];

            Rect Inset(Rect r)
            {
                r.Inflate(-WidgetInset * scale, -WidgetInset * scale);
                return r;
            }

            if (manual is not null && manual.Any(value => value))
            {
                var occupied = new List<Rect>();
                bool Fits(Rect r) => area.Contains(r) && occupied.All(other =>
                {
                    // Visible parts of the cards keep the page gap to each other.
                    other = Inset(other);
                    // Growing by gap less 0.1 allows cards exactly one gap apart despite rounding.
                    other.Inflate(Math.Max(0, horizontalGap - .1), Math.Max(0, verticalGap - .1));
                    return !other.IntersectsWith(Inset(r));
                });

                // Anchored cards first, larger cards first inside each group.
                foreach (var i in Enumerable.Range(0, sizes.Count).OrderByDescending(i => manual[i]).ThenByDescending(i => sizes[i].Height))
                {
                    var width = Math.Ceiling(sizes[i].Width * scale);
                    var height = Math.Ceiling(sizes[i].Height * scale);
                    // One card larger than the area fails this whole scale, so the caller tries a
                    // smaller one.
                    if (width > area.Width || height > area.Height)
                        return false;

                    var wanted = new Point(
                        Math.Clamp(preferred[i].X, area.Left, area.Right - width),
                        Math.Clamp(preferred[i].Y, area.Top, area.Bottom - height));
                    var r = new Rect(wanted, new Size(width, height));
                    if (!Fits(r))
                    {
                        // Candidate positions beside every placed card and at the area edges, nearest first.
                        var xs = occupied.SelectMany(o => new[] { o.Left, o.Right + horizontalSpacing, o.Left - width - horizontalSpacing })
                            .Append(wanted.X).Append(area.Left).Append(area.Right - width).Distinct();
                        var ys = occupied.SelectMany(o => new[] { o.Top, o.Bottom + verticalSpacing, o.Top - height - verticalSpacing })
                            .Append(wanted.Y).Append(area.Top).Append(area.Bottom - height).Distinct();
                        var near = xs.SelectMany(x => ys, (x, y) => new Rect(x, y, width, height))
                            .Where(Fits)
                            .OrderBy(c => ((c.TopLeft - wanted).LengthSquared))
                            .ToArray();
                        if (near.Length == 0)
                            return false;
                        r = near[0];
                    }

                    bounds[i] = r;
                    occupied.Add(r);
                }

                return true;
            }

            var lines = new List<List<(int Index, double Width, double Height)>>();
            var lineHeights = new List<double>();
            foreach (var i in Enumerable.Range(0, sizes.Count).OrderByDescending(i => sizes[i].Height))
            {
                var width = Math.Ceiling(sizes[i].Width * scale);
                var height = Math.Ceiling(sizes[i].Height * scale);
                if (width > area.Width || height > area.Height)
                    return false;

                // Best fit: the column with the least room left that still takes the card.
                var line = -1;
                var best = double.PositiveInfinity;
                for (var j = 0; j < lines.Count; j++)
                {
                    // Room left in a column after adding this card with its spacing; a negative
                    // value means it does not fit.
                    var remaining = area.Height - lineHeights[j] - verticalSpacing - height;
                    if (remaining >= 0 && remaining < best)
                    {
                        best = remaining;
                        line = j;
                    }
                }

                if (line < 0)
                {
                    line = lines.Count;
                    lines.Add(new());
                    lineHeights.Add(0);
                }

                // Spacing only goes between cards, so a new column starts without it.
                if (lines[line].Count > 0)
                    lineHeights[line] += verticalSpacing;
                lines[line].Add((i, width, height));
                lineHeights[line] += height;
            }

            // Columns are as wide as their widest card; all columns plus spacing must fit the area
            // width, else this scale fails.
            if (lines.Sum(static c => c.Max(static item => item.Width)) + horizontalSpacing * (lines.Count - 1) > area.Width)
                return false;

            var right = area.Right;
            foreach (var line in lines)
            {
                // Columns are laid out from the right edge leftwards, each card aligned to its
                // column's left side.
                var x = right - line.Max(static item => item.Width);
                var y = area.Top;
                foreach (var item in line)
                {
                    bounds[item.Index] = new Rect(x, y, item.Width, item.Height);
                    y += item.Height + verticalSpacing;
                }

                right = x - horizontalSpacing;
            }

            return true;
        }
    }

    public static Rect PixelWorkArea(MonitorDescriptor monitor) =>
        new(monitor.WorkAreaDip.X * monitor.DpiX / 96,
            monitor.WorkAreaDip.Y * monitor.DpiY / 96,
            monitor.WorkAreaDip.Width * monitor.DpiX / 96,
            monitor.WorkAreaDip.Height * monitor.DpiY / 96);

    public static Point RestorePixels(MonitorDescriptor monitor, double offsetX, double offsetY, double width, double height)
    {
        var work = monitor.WorkAreaDip;
        // The upper clamp bound is kept at least at the margin, so a card wider than the work area
        // is pinned to the margin, not given an inverted range.
        var x = Math.Clamp(offsetX, Margin, Math.Max(Margin, work.Width - width - Margin));
        var y = Math.Clamp(offsetY, Margin, Math.Max(Margin, work.Height - height - Margin));
        // Offsets are relative to the work area in DIP; the result is absolute pixels at the
        // monitor's DPI.
        return new((work.X + x) * monitor.DpiX / 96, (work.Y + y) * monitor.DpiY / 96);
    }

    /// <summary>First-run arrangement: one to three columns from the right, each filled top to bottom.</summary>
    public static (Rect Rect, double Scale)[] ArrangeInitial(Rect work, IReadOnlyList<Size> sizes)
    {
        if (sizes.Count == 0)
            return Array.Empty<(Rect, double)>();
        // One column per 240 units of usable width, limited to 1..3 and to the card count; e.g.
        // width 1000 gives 3 columns.
        var columns = Math.Min(sizes.Count, Math.Min(3, Math.Max(1, (int)((work.Width - Margin * 2 + Gap) / 240))));
        var rows = (int)Math.Ceiling(sizes.Count / (double)columns);
        // Column width is capped at 320 and kept at least 40.
        var columnWidth = Math.Min(320, Math.Max(40, (work.Width - Margin * 2 - (columns - 1) * Gap) / columns));
        var result = new (Rect, double)[sizes.Count];
        for (var column = 0; column < columns; column++)
        {
            double y = work.Top + Margin;
            for (var row = 0; row < rows; row++)
            {
                // Cards fill columns top to bottom in order, so the first column holds the first
                // rows cards.
                var index = column * rows + row;
                if (index >= sizes.Count)
                    break;
                var x = work.Right - Margin - columnWidth - column * (columnWidth + Gap);
                var height = Math.Max(24, sizes[index].Height);
                // Scale 0 marks these rects as not derived from any uniform scale.
                result[index] = (new(x, y, columnWidth, height), 0);
                y += height + Gap;
            }
        }
        return result;
    }
}
