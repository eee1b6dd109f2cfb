using FenveVex.Core.History;
using FenveVex.Core.Units;
using Xunit;

namespace FenveVex.Tests.Core;

public sealed class CoreRulesTests
{
    [Fact]
    public void HistoryBufferKeepsTheLastValuesOldestFirst()
    {
        // With capacity 3, adding 1, 5, 2, 4 drops the oldest value (1), so 5, 2, 4 remain in the
        // order they were added.
        var buffer = new HistoryBuffer(3);
        Assert.Empty(buffer.ToArray());
        foreach (var v in new double[] { 1, 5, 2, 4 }) buffer.Add(v);
        Assert.Equal(new double[] { 5, 2, 4 }, buffer.ToArray());
        Assert.Equal(5, buffer.Max());
    }

    /// <summary>
    /// Byte units step by 1024, so 1023 stays in bytes and exactly 1024 becomes 1 KB.
    /// </summary>
    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1 KB")]
    [InlineData(1024 * 1024, "1 MB")]
    [InlineData(1024.0 * 1024 * 1024, "1 GB")]
    [InlineData(1024.0 * 1024 * 1024 * 1024, "1 TB")]
    public void BytesPicksItsUnitAtTheBoundary(double bytes, string text)
        => Assert.Equal(text, UnitFormat.Bytes(bytes));

    /// <summary>
    /// Input is bytes per second, times 8, with SI steps of 1000: 124.9 B/s is 999.2 bits, shown as
    /// 999 bps; 125 B/s is 1000 bits, 1 kbps. Negative rates show as 0.
    /// </summary>
    [Theory]
    [InlineData(124.9, "999 bps")]
    [InlineData(125, "1 kbps")]
    [InlineData(125_000, "1 Mbps")]
    [InlineData(-5, "0 bps")]
    public void BitsPerSecondUsesSiSteps(double bytesPerSec, string text)
        => Assert.Equal(text, UnitFormat.BitsPerSecond(bytesPerSec));
}
