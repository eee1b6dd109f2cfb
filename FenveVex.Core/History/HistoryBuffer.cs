namespace FenveVex.Core.History;

/// <summary>Fixed-capacity ring buffer of samples; the oldest value is dropped when full.</summary>
public sealed class HistoryBuffer
{
    private readonly double[] _items;
    private int _start, _count;

    public HistoryBuffer(int capacity) => _items = new double[Math.Max(1, capacity)];

    public int Capacity => _items.Length;

    public void Add(double value)
    {
        if (_count < _items.Length) { _items[(_start + _count++) % _items.Length] = value; return; }
        _items[_start] = value;
        _start = (_start + 1) % _items.Length;
    }

    /// <summary>The values oldest first.</summary>
    public double[] ToArray()
    {
        var result = new double[_count];
        for (var i = 0; i < _count; i++) result[i] = _items[(_start + i) % _items.Length];
        return result;
    }

    /// <summary>The largest value held, 0 when empty.</summary>
    public double Max() => _count == 0 ? 0 : ToArray().Max();
}
