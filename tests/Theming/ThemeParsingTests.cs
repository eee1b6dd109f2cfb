/*
 * Checks two string parsers. ThemeManager.ParseOverride trims its input and ignores case for light
 * and dark, and gives null for auto or no value. WindowLayerHelper maps layers to keys and names
 * back to layers.
 */
using FenveVex.Theming;
using FenveVex.Theming.Native;
using Xunit;

namespace FenveVex.Tests.Theming;

public sealed class ThemeParsingTests
{
    [Theory]
    [InlineData(" Light ", ThemeKind.Light)]
    [InlineData("dark", ThemeKind.Dark)]
    [InlineData("auto", null)]
    [InlineData(null, null)]
    public void ThemeOverrideParsesItsSettingValue(string? value, ThemeKind? expected)
        => Assert.Equal(expected, ThemeManager.ParseOverride(value));

    [Fact]
    public void LayerNamesTheAppUsesRoundTripThroughTheirKeys()
    {
        // Above and AlwaysOnTop share the key top, and parsing AlwaysOnTop gives Above. An unknown
        // name returns the fallback passed in.
        Assert.Equal("top", WindowLayerHelper.ToKey(WindowLayer.Above));
        Assert.Equal("top", WindowLayerHelper.ToKey(WindowLayer.AlwaysOnTop));
        Assert.Equal("bottom", WindowLayerHelper.ToKey(WindowLayer.Desktop));
        Assert.Equal(WindowLayer.Above, WindowLayerHelper.Parse("AlwaysOnTop"));
        Assert.Equal(WindowLayer.Desktop, WindowLayerHelper.Parse(" desktop"));
        Assert.Equal(WindowLayer.Top, WindowLayerHelper.Parse("sideways", WindowLayer.Top));
    }
}
