/*
 * Round-trips CpuSettings through WidgetSettingsSerializer while it is typed as the WidgetSettings
 * base. The type argument passed to Deserialize must restore the derived class and the values that
 * were set.
 */
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Cpu;
using Xunit;

namespace FenveVex.Tests.SDK;

public sealed class WidgetSettingsTests
{
    [Fact]
    public void SettingsSurviveTheWidgetsJsonWithTheirRuntimeType()
    {
        // What WidgetBase.SerializeSettings and DeserializeSettings hand on to (widgets load WPF types).
        WidgetSettings settings = new CpuSettings { TempAlertC = 91, UseFahrenheit = true, FluidPlacement = true };

        var json = WidgetSettingsSerializer.Serialize(settings);
        var back = Assert.IsType<CpuSettings>(WidgetSettingsSerializer.Deserialize(typeof(CpuSettings), json));

        Assert.Equal((91, true, true), (back.TempAlertC, back.UseFahrenheit, back.FluidPlacement));
        // HistoryCapacity was never set, so after the round trip it must equal a fresh instance's
        // value.
        Assert.Equal(new CpuSettings().HistoryCapacity, back.HistoryCapacity);
    }
}
