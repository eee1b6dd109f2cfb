/*
 * Immutable row holding a device, a name and preformatted value text.
 */
namespace FenveVex.Widgets.Power;

public sealed record PowerRow(string Device, string Name, string ValueText);
