/*
 * Marks a settings property with a label and with grouping, ordering, numeric range, unit and
 * lookup hints for presenting it. Group defaults to General and Step to 1.
 */
namespace FenveVex.SDK.Widgets;

[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class SettingAttribute : Attribute
{
    public SettingAttribute(string label)
    {
        Label = label;
    }

    public string Label { get; }

    public string Group { get; set; } = "General";

    public string? Description { get; set; }

    public int Order { get; set; }

    /// <summary>
    /// Min and Max both stay 0 unless set.
    /// </summary>
    public double Min { get; set; }

    public double Max { get; set; }

    public double Step { get; set; } = 1;

    public string? Unit { get; set; }

    public string? MaxSource { get; set; }

    public string? OptionsSource { get; set; }

    public string? Lookup { get; set; }

    public bool Hidden { get; set; }
}
