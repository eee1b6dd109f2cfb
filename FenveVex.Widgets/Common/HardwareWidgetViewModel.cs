/*
 * Shared base for hardware tiles that keeps a bounded history of readings and exposes it as the
 * Sparkline array. Subclasses add one value per reading through PushHistory and call ResizeHistory
 * when settings change. Both paths replace Sparkline with a fresh copy of the buffer.
 */
using FenveVex.Core.History;
using FenveVex.Core.Threading;
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Common;

/// <summary>Base for CPU/RAM/GPU tiles with load + history.</summary>
public abstract class HardwareWidgetViewModel : WidgetViewModel
{
    private HistoryBuffer _buffer;
    private double[] _sparkline = Array.Empty<double>();

    protected HardwareWidgetViewModel(IThreadMarshaller marshaller, WidgetSettings settings, int historyCapacity)
        : base(marshaller, settings)
    {
        // Capacity is held to 10–900 here and in Resize, so a request of 5 gives 10 and one of
        // 2000 gives 900.
        _buffer = new HistoryBuffer(Math.Clamp(historyCapacity, 10, 900));
    }

    protected HistoryBuffer History => _buffer;
    public int GraphCapacity => _buffer.Capacity;

    protected static HistoryBuffer Resize(HistoryBuffer buffer, int capacity)
    {
        capacity = Math.Clamp(capacity, 10, 900);
        if (buffer.Capacity == capacity)
        {
            return buffer;
        }
        var next = new HistoryBuffer(capacity);
        // Copies only the last capacity entries of ToArray, so shrinking drops the earlier ones;
        // an unchanged capacity returns the same buffer.
        foreach (var v in buffer.ToArray().TakeLast(capacity))
        {
            next.Add(v);
        }
        return next;
    }

    protected void ResizeHistory(int capacity)
    {
        _buffer = Resize(_buffer, capacity);
        Sparkline = _buffer.ToArray();
    }

    public double[] Sparkline
    {
        get => _sparkline;
        protected set => SetProperty(ref _sparkline, value);
    }

    protected void PushHistory(double value)
    {
        // Non-finite readings are stored as 0 so the graph keeps one point per push.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            value = 0;
        }
        _buffer.Add(value);
        Sparkline = _buffer.ToArray();
    }

    protected static double? ClampPercent(double? v)
        => v is { } x ? Math.Clamp(x, 0, 100) : null;
}
