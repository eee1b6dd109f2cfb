/*
 * Builds the widget's settings form by reflecting over the public read/write properties of its
 * settings object and placing them in one card per group, each row keeping its editor control and
 * a text snapshot of its starting value. On Save, only rows whose snapshot has changed are written
 * back, and numeric text boxes are all checked before anything is written. When an appearance
 * object is supplied, the opacity, theme and layer controls call its callbacks live. Closing the
 * window replays the last saved appearance values through those callbacks. Reset rebuilds the form
 * from default settings without a baseline, so the next Save writes every row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenveVex.Core.Models;
using FenveVex.Monitoring;
using FenveVex.SDK.Widgets;
using FenveVex.Theming;

namespace FenveVex.App;

/// <summary>
/// The settings dialog. The form is split into one card per setting group, plus a
/// "Window" card for opacity, theme, layer and click-through when the widget's appearance
/// is editable. The form is built from <see cref="SettingAttribute"/> metadata, changed
/// values are written on save, and the live window preview is undone on close.
/// </summary>
public partial class SettingsEditorWindow
{
    private readonly WidgetInstance _instance;
    /// <summary>
    /// One entry per row currently in the form, rebuilt by BuildForm; OnSave, FillCoordinates and
    /// ApplyEditor all work from this list.
    /// </summary>
    private readonly List<EditorRow> _editors = new();
    /// <summary>
    /// City lookups in the current form, read by ApplyLookups on save; cleared with the form so
    /// lookups from a discarded form are never applied.
    /// </summary>
    private readonly List<CityLookup> _lookups = new();
    /// <summary>
    /// Null means there is no Window card, and nothing to preview or revert.
    /// </summary>
    private readonly WidgetAppearance? _appearance;
    /// <summary>
    /// Runs once per save to restore the Save button label.
    /// </summary>
    private readonly DispatcherTimer _savedFlash = new();

    // The opacity slider and the theme and layer boxes act as soon as the user moves or
    // changes them (not only on Save). These hold what to revert to if the window is
    // closed without saving.
    private double _originalOpacity;
    /// <summary>
    /// Replayed by RevertPreview on close and replaced on each save; "normal" is used when no
    /// appearance is given.
    /// </summary>
    private string _originalLayer;
    /// <summary>
    /// An empty key is the "Same as app" entry in Themes.
    /// </summary>
    private string _originalTheme;
    private Slider? _opacitySlider;
    private ComboBox? _layerBox;
    private ComboBox? _themeBox;
    private CheckBox? _clickThroughSwitch;

    /// <summary>
    /// Raised after a successful save, once the settings object and appearance have been updated.
    /// </summary>
    public event Action? Saved;
    public SettingsEditorWindow(WidgetInstance instance, WidgetAppearance? appearance = null)
    {
        InitializeComponent();
        _instance = instance ?? throw new ArgumentNullException(nameof(instance));
        _appearance = appearance;

        Title = $"{_instance.EffectiveTitle} — Settings";
        TitleText.Text = _instance.EffectiveTitle;
        DescriptionText.Text = _instance.Widget.Description;

        // Without an appearance these defaults are never replayed, because RevertPreview returns
        // early.
        _originalOpacity = appearance?.Opacity ?? 1.0;
        _originalLayer = appearance?.Layer ?? "normal";
        _originalTheme = appearance?.Theme ?? string.Empty;

        // markDirty false gives every row a baseline, so a form saved untouched writes nothing.
        BuildForm(_instance.Settings, markDirty: false);

        // After a save the button briefly reads "Saved ✓", then goes back to "Save";
        // the window stays open.
        _savedFlash.Interval = TimeSpan.FromSeconds(1.8);
        // Stopping inside Tick makes the timer fire once per Start.
        _savedFlash.Tick += (_, _) => { _savedFlash.Stop(); SaveButton.Content = "Save"; };
    }

// ---------- the form ----------

/// <summary>Builds the editable card for every [Setting]-annotated property.</summary>
private void BuildForm(object valueSource, bool markDirty)
{
    EditorPanel.Children.Clear();
    _editors.Clear();
    _lookups.Clear();

    // Properties come from the live settings type even when valueSource holds defaults, so
    // valueSource must be of that type for GetValue below. Properties without a [Setting]
    // attribute are kept, falling into "General" with order 1000.
    var properties = _instance.Settings.GetType()
        .GetProperties()
        .Where(p => p.GetIndexParameters().Length == 0 && p.GetSetMethod() is not null && p.GetGetMethod() is not null)
        .Select(p => (Property: p, Meta: p.GetCustomAttribute<SettingAttribute>()))
        .Where(e => e.Meta is null || !e.Meta.Hidden);

    // A group sorts by its smallest Order, so a group holding orders 5 and 40 comes before one
    // whose lowest is 10.
    var groups = properties
        .GroupBy(e => e.Meta?.Group ?? "General")
        .OrderBy(g => g.Min(e => e.Meta?.Order ?? 1000));

    foreach (var group in groups)
    {
        var card = AddCard(group.Key);

        var ordered = group.OrderBy(e => e.Meta?.Order ?? 1000).ThenBy(e => e.Property.Name);
        foreach (var (property, meta) in ordered)
        {
            var value = property.GetValue(valueSource);
            var row = BuildRow(property, meta, value, out var editor);
            // Unsupported types and options sources that produce no picker leave no row and no
            // EditorRow.
            if (row is null || editor is null) continue;

            // Spacing goes only between rows, never above the first row of a card.
            if (card.Children.Count > 0) row.Margin = new Thickness(0, 12, 0, 0);
            card.Children.Add(row);
            // With markDirty the baseline is null, which OnSave treats as changed.
            _editors.Add(new EditorRow(property, editor,
                baseline: markDirty ? null : Snapshot(editor)));
        }
        // A group whose every row was skipped leaves no empty card behind; AddCard put it last.
        if (card.Children.Count == 0) EditorPanel.Children.RemoveAt(EditorPanel.Children.Count - 1);
    }

    if (_appearance is not null) BuildWindowCard(_appearance);

    // Empty only when no group produced a row and there is no appearance to edit.
    if (EditorPanel.Children.Count == 0)
        EditorPanel.Children.Add(Text("This widget has no settings.", 12.5, "TextSecondaryBrush"));
}

/// <summary>Adds a card (title + panel) at the end of the form and returns its inner panel.</summary>
private StackPanel AddCard(string title)
{
    var panel = new StackPanel();

    var header = new TextBlock { Text = title.ToUpperInvariant() };
    header.SetResourceReference(FrameworkElement.StyleProperty, "SectionHeader");
    header.Margin = new Thickness(0, 0, 0, 8);

    var inner = new StackPanel();
    inner.Children.Add(header);
    inner.Children.Add(panel);

    var card = new Border { Child = inner, Margin = new Thickness(0, 0, 0, 10) };
    card.SetResourceReference(FrameworkElement.StyleProperty, "WidgetSection");

    EditorPanel.Children.Add(card);
    return panel;
}

/// <summary>
/// Builds a label + control row for one property, or <c>null</c> if the type has no
/// editor control. <paramref name="editor"/> is the interactive control (which
/// <see cref="Snapshot"/> can read).
/// </summary>
private FrameworkElement? BuildRow(PropertyInfo property, SettingAttribute? meta, object? value, out Control? editor)
{
    // Nullable types are unwrapped, so an int? property gets the same editor as int.
    var actual = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
    var label = meta?.Label ?? Humanize(property.Name);
    var help = meta?.Description;

    // Validated options first — the control fits the field, rather than a free-form box.
    if (meta?.OptionsSource is { Length: > 0 } source)
    {
        var picker = BuildOptionsPicker(source, actual, value);
        // A null picker drops the setting entirely, even if its type has another editor.
        if (picker is null) { editor = null; return null; }
        editor = picker;
        return LabelledRow(label, help, picker);
    }

    if (actual == typeof(bool))
    {
        // A null or non-bool value shows as unchecked.
        var toggle = new CheckBox { IsChecked = value is bool b && b, VerticalAlignment = VerticalAlignment.Center };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        editor = toggle;
        return LabelledRow(label, help, toggle);
    }

    // A slider is used only when the attribute gives a real range; otherwise numbers get a text
    // box below.
    if (IsNumeric(actual) && meta is not null && meta.Max > meta.Min)
    {
        var highest = ResolveMax(meta);
        var step = meta.Step > 0 ? meta.Step : 1;
        // A null value starts at Min, and out-of-range values are clamped; for example Min 1, Max
        // 10 and a stored 25 show as 10.
        var current = Math.Clamp(Convert.ToDouble(value ?? meta.Min, CultureInfo.InvariantCulture), meta.Min, highest);

        var slider = new Slider
        {
            Minimum = meta.Min,
            Maximum = highest,
            TickFrequency = step,
            IsSnapToTickEnabled = true,
            SmallChange = step,
            LargeChange = step,
            Value = current,
            Margin = new Thickness(0, 6, 0, 0),
        };
        slider.SetResourceReference(FrameworkElement.StyleProperty, "ModernSlider");

        var valueText = Text(FormatSlider(current, meta.Unit), 12.5, "AccentBrush");
        valueText.FontWeight = FontWeights.SemiBold;
        valueText.HorizontalAlignment = HorizontalAlignment.Right;

        // The label follows the thumb only; the property is written on Save.
        slider.ValueChanged += (_, _) => valueText.Text = FormatSlider(slider.Value, meta.Unit);

        var header = new Grid();
        header.Children.Add(Text(label, 13, "TextPrimaryBrush"));
        header.Children.Add(valueText);

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(slider);
        if (!string.IsNullOrWhiteSpace(help)) panel.Children.Add(Help(help!));

        editor = slider;
        return panel;
    }

    if (IsNumeric(actual))
    {
        // Invariant formatting matches the invariant parse in OnSave and ApplyText, so decimals
        // round-trip with '.'.
        var box = new TextBox
        {
            Text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
            Width = 130,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        editor = box;
        return LabelledRow(label, help, box);
    }

    if (actual.IsEnum)
    {
        var combo = new ComboBox { MinWidth = 150, VerticalAlignment = VerticalAlignment.Center };
        // Items are plain strings rather than ComboBoxItems, which sends ApplyEditor down its
        // Enum.Parse branch.
        foreach (var name in Enum.GetNames(actual)) combo.Items.Add(name);
        // A null value selects nothing (index -1), and ApplyEditor then writes nothing for the
        // row.
        combo.SelectedItem = value?.ToString() ?? string.Empty;
        editor = combo;
        return LabelledRow(label, help, combo);
    }

    if (actual == typeof(string) || actual == typeof(List<string>) || actual == typeof(string[]))
    {
        // Strings are checked first because a string is also IEnumerable. A list such as ["a","b"]
        // is shown as "a, b", which SplitList turns back into a list on save.
        var text = value as string
            ?? (value is System.Collections.IEnumerable list ? string.Join(", ", list.Cast<object>().Select(o => o?.ToString())) : string.Empty);

        var panel = new StackPanel();
        panel.Children.Add(Text(label, 13, "TextPrimaryBrush"));

        TextBox textBox;
        // The lookup's own text box becomes the editor, so snapshot and save treat it like any
        // other string box.
        if (actual == typeof(string) && string.Equals(meta?.Lookup, "city", StringComparison.OrdinalIgnoreCase))
        {
            var lookup = new CityLookup(text);
            lookup.CityPicked += FillCoordinates;
            _lookups.Add(lookup);
            textBox = lookup.Box;
            panel.Children.Add(lookup.View);
        }
        else
        {
            textBox = new TextBox { Text = text, Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(textBox);
        }

        if (!string.IsNullOrWhiteSpace(help)) panel.Children.Add(Help(help!));

        editor = textBox;
        return panel;
    }

    editor = null;
    return null;
}

/// <summary>
/// A dropdown filled from the live GPU, drive or network-adapter names instead of a
/// free-form box — so the value is always one that exists.
/// A saved value that is not currently around stays selectable and is marked "(not found)"
/// rather than being quietly replaced with the first entry. Returns <c>null</c> when the
/// source is unknown or there is at most one GPU to choose from; the setting is then left
/// out of the form.
/// </summary>
private ComboBox? BuildOptionsPicker(string source, Type actual, object? value)
{
    // Options come from the metrics reading available when the form is built; with no service or
    // no reading, the lists below are empty.
    var latest = (_instance.Services.GetService(typeof(IMetricsService)) as IMetricsService)?.Latest;
    var options = new List<(string Label, object Value)>();

    switch (source.ToLowerInvariant())
    {
        case "gpus":
        {
            var gpus = latest?.Gpus ?? Array.Empty<GpuReading>();
            // Zero or one GPU gives nothing to choose. The option values are indices, which
            // ApplyEditor converts with Convert.ToInt32 when the property is an int.
            if (gpus.Count <= 1) return null;
            for (var i = 0; i < gpus.Count; i++) options.Add((gpus[i].Name, i));
            break;
        }
        case "adapters":
        {
            // The empty-string value stands for automatic selection and also matches a null
            // setting below.
            options.Add(("Automatic (busiest adapter)", string.Empty));
            var adapters = latest?.Adapters ?? Array.Empty<NetworkAdapterReading>();
            // Adapters that are up sort first (true before false), then by name.
            foreach (var adapter in adapters.OrderByDescending(a => a.IsUp).ThenBy(a => a.Name))
                options.Add((adapter.IsUp ? adapter.Name : adapter.Name + " (disconnected)", adapter.Name));
            break;
        }
        case "drives":
        {
            options.Add(("All drives", string.Empty));
            var drives = latest?.Drives ?? Array.Empty<DriveReading>();
            foreach (var drive in drives)
                options.Add((drive.Name.TrimEnd('\\'), drive.Name));
            break;
        }
        default:
            return null;
    }

    // Only string settings get the extra entry, and the comparison ignores case, so "c:\" counts
    // as found when "C:\" is listed.
    if (actual == typeof(string) && value is string saved && saved.Length > 0
        && !options.Any(o => saved.Equals(o.Value as string, StringComparison.OrdinalIgnoreCase)))
        options.Add((saved + " (not found)", saved));

    var picker = new ComboBox { MinWidth = 190, MaxWidth = 230, VerticalAlignment = VerticalAlignment.Center };
    // Falls back to the first entry when nothing matches; if several entries match, the last one
    // wins.
    var selected = 0;
    for (var i = 0; i < options.Count; i++)
    {
        picker.Items.Add(new ComboBoxItem { Content = options[i].Label, Tag = options[i].Value });

        var matches = Equals(options[i].Value, value)
            || (options[i].Value is string option && value is string current && option.Equals(current, StringComparison.OrdinalIgnoreCase))
            || (options[i].Value is string { Length: 0 } && value is null);
        if (matches) selected = i;
    }

    picker.SelectedIndex = selected;
    return picker;
}

/// <summary>
/// The "Window" card: opacity, theme, layer and click-through. Opacity, theme and layer
/// are previewed on the widget as soon as they change.
/// </summary>
private void BuildWindowCard(WidgetAppearance appearance)
{
    var card = AddCard("Window");

    // The slider works in percent while the appearance stores a fraction, so an opacity of 0.85
    // starts the slider at 85.
    _opacitySlider = new Slider
    {
        Minimum = 0,
        Maximum = 100,
        TickFrequency = 5,
        IsSnapToTickEnabled = true,
        SmallChange = 5,
        LargeChange = 10,
        Value = Math.Clamp(Math.Round(appearance.Opacity * 100), 0, 100),
        Margin = new Thickness(0, 6, 0, 0),
    };
    _opacitySlider.SetResourceReference(FrameworkElement.StyleProperty, "ModernSlider");

    var opacityValue = Text($"{_opacitySlider.Value:0}%", 12.5, "AccentBrush");
    opacityValue.FontWeight = FontWeights.SemiBold;
    opacityValue.HorizontalAlignment = HorizontalAlignment.Right;
    _opacitySlider.ValueChanged += (_, args) =>
    {
        opacityValue.Text = $"{args.NewValue:0}%";
        // Live preview: the widget changes before Save, and RevertPreview undoes it on close.
        appearance.ApplyOpacity?.Invoke(args.NewValue / 100);
    };

    var opacityHeader = new Grid();
    opacityHeader.Children.Add(Text("Background opacity", 13, "TextPrimaryBrush"));
    opacityHeader.Children.Add(opacityValue);

    var opacityPanel = new StackPanel();
    opacityPanel.Children.Add(opacityHeader);
    opacityPanel.Children.Add(_opacitySlider);
    card.Children.Add(opacityPanel);

    _themeBox = new ComboBox { MinWidth = 190, VerticalAlignment = VerticalAlignment.Center };
    foreach (var (_, themeLabel) in Themes) _themeBox.Items.Add(themeLabel);
    // A null theme is treated as the empty "Same as app" key; an unknown key falls back to index
    // 0.
    var themeIndex = Array.FindIndex(Themes, t => t.Key.Equals(appearance.Theme ?? string.Empty, StringComparison.OrdinalIgnoreCase));
    // SelectedIndex is set before the handler is attached, so building the card fires no preview.
    _themeBox.SelectedIndex = themeIndex >= 0 ? themeIndex : 0;
    _themeBox.SelectionChanged += (_, _) =>
    {
        if (_themeBox.SelectedIndex >= 0)
            appearance.ApplyTheme?.Invoke(Themes[_themeBox.SelectedIndex].Key);
    };

    var themeRow = LabelledRow("Theme", "Dark or light for this widget only, or the same as the app.", _themeBox);
    themeRow.Margin = new Thickness(0, 12, 0, 0);
    card.Children.Add(themeRow);

    _layerBox = new ComboBox { MinWidth = 190, VerticalAlignment = VerticalAlignment.Center };
    foreach (var (_, layerLabel) in Layers) _layerBox.Items.Add(layerLabel);
    var layerIndex = Array.FindIndex(Layers, l => l.Key.Equals(appearance.Layer, StringComparison.OrdinalIgnoreCase));
    // An unknown layer falls back to index 1, "Normal".
    _layerBox.SelectedIndex = layerIndex >= 0 ? layerIndex : 1;
    _layerBox.SelectionChanged += (_, _) =>
    {
        if (_layerBox.SelectedIndex >= 0)
            appearance.ApplyLayer?.Invoke(Layers[_layerBox.SelectedIndex].Key);
    };

    var layerRow = LabelledRow("Layer", "Always on top, a normal window, or pinned to the desktop.", _layerBox);
    layerRow.Margin = new Thickness(0, 12, 0, 0);
    card.Children.Add(layerRow);

    // Click-through has no live preview; it is applied only on Save.
    _clickThroughSwitch = new CheckBox { IsChecked = appearance.ClickThrough, VerticalAlignment = VerticalAlignment.Center };
    _clickThroughSwitch.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");

    var clickThroughRow = LabelledRow("Click-through", "Mouse clicks pass through the widget. Turn it off again from the tray → Widgets menu.", _clickThroughSwitch);
    clickThroughRow.Margin = new Thickness(0, 12, 0, 0);
    card.Children.Add(clickThroughRow);
}

/// <summary>A row with the label (and optional help) on the left and the control on the right.</summary>
private FrameworkElement LabelledRow(string label, string? help, FrameworkElement control)
{
    var grid = new Grid();
    // The label column takes the remaining width and the control column sizes to the control.
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

    var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    labels.Children.Add(Text(label, 13, "TextPrimaryBrush"));
    if (!string.IsNullOrWhiteSpace(help)) labels.Children.Add(Help(help));

    grid.Children.Add(labels);
    grid.Children.Add(control);
    Grid.SetColumn(control, 1);
    return grid;
}

private static TextBlock Text(string text, double size, string brushKey)
{
    var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
    block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
    return block;
}

private static TextBlock Help(string text)
{
    var block = Text(text, 11.5, "TextTertiaryBrush");
    block.Margin = new Thickness(0, 2, 0, 0);
    return block;
}

/// <summary>Whole numbers without decimals, others with up to two, followed by the unit if any.</summary>
private static string FormatSlider(double value, string? unit)
{
    // Whole values print without decimals and others with up to two, so 3.0 gives "3", 2.5 gives
    // "2.5" and 1.234 gives "1.23"; Abs handles negatives.
    var number = Math.Abs(value % 1) < 0.0001
        ? value.ToString("0", CultureInfo.InvariantCulture)
        : value.ToString("0.##", CultureInfo.InvariantCulture);
    return string.IsNullOrWhiteSpace(unit) ? number : number + " " + unit;
}

/// <summary>
/// The slider's upper bound; for "cpuThreads" it is capped at the number of logical
/// processors reported by the metrics service. Always at least one step above the minimum.
/// </summary>
private double ResolveMax(SettingAttribute meta)
{
    var max = meta.Max;
    if (string.Equals(meta.MaxSource, "cpuThreads", StringComparison.OrdinalIgnoreCase))
    {
        // The thread count is taken as the number of per-core load entries in the latest reading.
        var threads = (_instance.Services.GetService(typeof(IMetricsService)) as IMetricsService)?.Latest?.Cpu?.PerCoreLoad?.Count;
        if (threads is > 0) max = Math.Min(max, threads.Value);
    }

    // Keeps the range at least one step wide; with Min 1, Step 1, Max 64 and 8 threads the result
    // is 8, and with a single thread it is Max(2, 1) = 2.
    return Math.Max(meta.Min + (meta.Step > 0 ? meta.Step : 1), max);
}

// ---------- city lookup ----------

/// <summary>Writes a picked city's coordinates into the Latitude/Longitude boxes.</summary>
private void FillCoordinates(CityMatch match)
{
    // Only text-box rows with exactly these property names are filled. The change makes their
    // snapshots differ, so Save writes them.
    foreach (var row in _editors)
    {
        if (row.Editor is not TextBox box) continue;

        if (row.Property.Name == "Latitude")
            box.Text = match.Latitude.ToString(CultureInfo.InvariantCulture);
        else if (row.Property.Name == "Longitude")
            box.Text = match.Longitude.ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>Stores the coordinates and name of every city still shown as picked.</summary>
private void ApplyLookups()
{
    var settings = _instance.Settings;
    var type = settings.GetType();

    foreach (var lookup in _lookups)
    {
        var picked = lookup.Picked;
        // A pick whose name no longer matches the trimmed box text (ignoring case) is skipped,
        // because the user has typed something else since.
        if (picked is null || !string.Equals(lookup.Box.Text.Trim(), picked.Name, StringComparison.OrdinalIgnoreCase))
            continue;

        // These writes happen before the changed rows are applied in OnSave, so Latitude or
        // Longitude boxes edited after the pick overwrite these values.
        SetIfExists(type, settings, "Latitude", picked.Latitude);
        SetIfExists(type, settings, "Longitude", picked.Longitude);
        SetIfExists(type, settings, "ResolvedLocation", lookup.Box.Text.Trim());
    }
}

/// <summary>
/// Missing or read-only properties are skipped without error. A failed conversion throws into
/// OnSave's general handler.
/// </summary>
private static void SetIfExists(Type type, object target, string name, object value)
{
    var property = type.GetProperty(name);
    if (property?.GetSetMethod() is null) return;

    var actual = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
    property.SetValue(target, Convert.ChangeType(value, actual, CultureInfo.InvariantCulture));
}

// ---------- saving ----------

/// <summary>The editor's current value as text, to tell whether it was changed.</summary>
private static string Snapshot(Control editor) => editor switch
{
    CheckBox check => check.IsChecked == true ? "1" : "0",
    Slider slider => slider.Value.ToString("R", CultureInfo.InvariantCulture),
    ComboBox combo => combo.SelectedIndex.ToString(CultureInfo.InvariantCulture),
    TextBox box => box.Text,
    _ => string.Empty,
};

private void OnResetDefaults(object sender, RoutedEventArgs e)
{
    // Defaults only refill the controls and are not written until Save. The Window card is rebuilt
    // from the current appearance, not from defaults.
    BuildForm(_instance.Widget.CreateDefaultSettings(), markDirty: true);
}

private void OnSave(object sender, RoutedEventArgs e)
{
    try
    {
        // A null baseline (after reset) or a differing snapshot marks the row for writing.
        var changed = _editors.Where(r => r.Baseline is null || r.Baseline != Snapshot(r.Editor)).ToList();

        // Check every changed number first, so nothing is written while one is invalid.
        foreach (var row in changed)
        {
            // The FormatException is caught below before any setting has been written, and every
            // changed numeric box parses afterwards. A value too large for the target type, such
            // as 300 for a byte, still fails later in ApplyText; that goes to the general handler,
            // and the rows before it stay written.
            if (row.Editor is TextBox box
                && IsNumeric(Nullable.GetUnderlyingType(row.Property.PropertyType) ?? row.Property.PropertyType)
                && !double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                throw new FormatException();
        }

        // Runs before the editors, so changed Latitude or Longitude boxes take precedence over the
        // lookup's coordinates.
        ApplyLookups();
        foreach (var row in changed)
        {
            ApplyEditor(row);
            // The new baseline means the next save writes only what changes after this one.
            row.Baseline = Snapshot(row.Editor);
        }

        // Opacity, layer and theme are applied again in full. Click-through is applied only when
        // it differs from the stored flag.
        if (_appearance is not null)
        {
            if (_opacitySlider is not null)
                _appearance.ApplyOpacity?.Invoke(_opacitySlider.Value / 100);
            if (_layerBox is not null && _layerBox.SelectedIndex >= 0)
                _appearance.ApplyLayer?.Invoke(Layers[_layerBox.SelectedIndex].Key);
            if (_themeBox is not null && _themeBox.SelectedIndex >= 0)
                _appearance.ApplyTheme?.Invoke(Themes[_themeBox.SelectedIndex].Key);

            var clickThrough = _clickThroughSwitch?.IsChecked == true;
            if (clickThrough != _appearance.ClickThrough)
            {
                _appearance.ApplyClickThrough?.Invoke(clickThrough);
                _appearance.ClickThrough = clickThrough;
            }

            // What was saved is now what closing the window goes back to.
            if (_opacitySlider is not null)
            {
                // Closing after a save now reverts to the saved values, so what was just saved is
                // kept on screen.
                _originalOpacity = _opacitySlider.Value / 100;
                _appearance.Opacity = _originalOpacity;
            }
            if (_layerBox is not null && _layerBox.SelectedIndex >= 0)
            {
                _originalLayer = Layers[_layerBox.SelectedIndex].Key;
                _appearance.Layer = _originalLayer;
            }
            if (_themeBox is not null && _themeBox.SelectedIndex >= 0)
            {
                _originalTheme = Themes[_themeBox.SelectedIndex].Key;
                _appearance.Theme = _originalTheme;
            }
        }

        Saved?.Invoke();
        SaveButton.Content = "Saved ✓";
        // Stop before Start restarts the interval, so repeated saves each show the label for the
        // full 1.8 seconds.
        _savedFlash.Stop();
        _savedFlash.Start();
    }
    catch (FormatException)
    {
        MessageBox.Show("One of the values is not a valid number. Please fix it before saving.", "DeskStats",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    catch (Exception ex)
    {
        MessageBox.Show("Could not save settings:\n" + ex.Message, "DeskStats");
    }
}

private void OnCancel(object sender, RoutedEventArgs e)
{
    Close();
}

protected override void OnClosed(EventArgs e)
{
    // Revert runs on every close: without a save it restores the values from construction, and
    // after a save it restores the saved ones.
    _savedFlash.Stop();
    RevertPreview();
    base.OnClosed(e);
}

/// <summary>Puts back the opacity, layer and theme that were in effect before the preview.</summary>
private void RevertPreview()
{
    if (_appearance is null) return;

    _appearance.ApplyOpacity?.Invoke(_originalOpacity);
    _appearance.ApplyLayer?.Invoke(_originalLayer);
    _appearance.ApplyTheme?.Invoke(_originalTheme);
}

/// <summary>Writes one editor's value into the widget's settings object.</summary>
private void ApplyEditor(EditorRow row)
{
    var actual = Nullable.GetUnderlyingType(row.Property.PropertyType) ?? row.Property.PropertyType;
    var settings = _instance.Settings;

    switch (row.Editor)
    {
        case CheckBox check:
            // Only an explicit true is stored as true; an indeterminate state stores false.
            row.Property.SetValue(settings, check.IsChecked == true);
            break;
        case Slider slider:
            // Slider values are snapped to steps; converting to an integer type rounds to the
            // nearest whole number.
            row.Property.SetValue(settings, Convert.ChangeType(slider.Value, actual, CultureInfo.InvariantCulture));
            break;
        case ComboBox combo:
            // Picker items carry their value in Tag. The empty-string Tag for "Automatic" or "All
            // drives" is not null, so it is stored as "".
            if (combo.SelectedItem is ComboBoxItem { Tag: not null } item)
                row.Property.SetValue(settings, actual == typeof(int) ? Convert.ToInt32(item.Tag, CultureInfo.InvariantCulture) : item.Tag);
            else if (actual.IsEnum && combo.SelectedItem is string name)
                row.Property.SetValue(settings, Enum.Parse(actual, name));
            break;
        case TextBox box:
            ApplyText(row.Property, settings, actual, box.Text);
            break;
    }
}

private static void ApplyText(PropertyInfo property, object settings, Type actual, string input)
{
    if (actual == typeof(string))
    {
        property.SetValue(settings, input);
        return;
    }

    if (IsNumeric(actual))
    {
        // Already checked in OnSave, so this parse succeeds for changed rows; for example "2.7"
        // written to an int becomes 3 after rounding.
        var number = double.Parse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        property.SetValue(settings, Convert.ChangeType(number, actual, CultureInfo.InvariantCulture));
        return;
    }

    if (actual == typeof(List<string>))
    {
        property.SetValue(settings, SplitList(input));
        return;
    }

    if (actual == typeof(string[]))
        property.SetValue(settings, SplitList(input).ToArray());
}

/// <summary>Splits a comma-separated list, trimming entries and dropping empty ones.</summary>
private static List<string> SplitList(string input) =>
    input.Split(',', StringSplitOptions.None)
        .Select(s => s.Trim())
        .Where(s => s.Length > 0)
        .ToList();

/// <summary>
/// Types not listed here, such as sbyte, match no editor branch, so their rows are skipped.
/// </summary>
private static bool IsNumeric(Type type) =>
    type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
    || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort)
    || type == typeof(double) || type == typeof(float) || type == typeof(decimal);

/// <summary>"RefreshInterval" → "Refresh Interval".</summary>
private static string Humanize(string pascalCase)
{
    var result = new StringBuilder();
    for (var i = 0; i < pascalCase.Length; i++)
    {
        var c = pascalCase[i];
        // A space goes only between a lowercase letter and the capital after it, so "MaxCPU"
        // becomes "Max CPU" and "CPUTemp" stays as is.
        if (i > 0 && char.IsUpper(c) && char.IsLower(pascalCase[i - 1])) result.Append(' ');
        result.Append(c);
    }
    return result.ToString().Trim();
}

/// <summary>
/// The array order is the combo box order; the selected index picks the key passed to ApplyTheme.
/// </summary>
private static readonly (string Key, string Label)[] Themes =
{
    ("", "Same as app"),
    ("dark", "Dark"),
    ("light", "Light"),
};

/// <summary>
/// The index is also used as the fallback in BuildWindowCard: index 1 is "normal".
/// </summary>
private static readonly (string Key, string Label)[] Layers =
{
    ("top", "Always on top"),
    ("normal", "Normal"),
    ("bottom", "On desktop (behind windows)"),
};

/// <summary>One property with its editor and the value it had when the form was built.</summary>
private sealed class EditorRow
{
    /// <summary>
    /// A null baseline means the row is written on the next Save whatever its value.
    /// </summary>
    public EditorRow(PropertyInfo property, Control editor, string? baseline)
    {
        Property = property;
        Editor = editor;
        Baseline = baseline;
    }

    public PropertyInfo Property { get; }
    public Control Editor { get; }
    public string? Baseline { get; set; }
}
}
