/*
 * Edits the shared AppSettings object in a modal dialog. LoadValues copies every setting into the
 * controls when the window is built. OnSave parses and validates the fields, writes them back and
 * persists them through the settings service. It then pushes the changes to the layout controller,
 * the metrics service, the sidebar, the autostart service and every open widget window. The screen
 * list is kept in three parallel collections whose indexes line up through a fixed offset, and a
 * loading flag stops the screen picker from flashing displays while it is being filled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenveVex.Layouts;
using FenveVex.Monitoring;
using FenveVex.Theming;
using FenveVex.Theming.Native;

namespace FenveVex.App;

/// <summary>Settings: polling, sensors, theme, sidebar layout, and autostart.</summary>
public partial class AppSettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly AppSettingsService _settingsService;
    private readonly LayoutController _layout;
    private readonly SidebarWindow _sidebar;
    private readonly AutoStartService _autostart;
    /// <summary>
    /// Device ids in the same order as the ScreenBox items; index 0 holds an empty string, which
    /// means the automatic main-screen choice.
    /// </summary>
    private readonly List<string> _screenIds = new();
    /// <summary>
    /// Holds monitors only, without the automatic entry, so ScreenBox item i corresponds to
    /// _screens[i - 1].
    /// </summary>
    private readonly List<(MonitorDescriptor Monitor, string Label)> _screens = new();
    private readonly IMetricsService? _metrics;
    /// <summary>
    /// True while LoadValues refills ScreenBox, so OnScreenPicked ignores the selection changes
    /// that refill causes.
    /// </summary>
    private bool _loading;

    public AppSettingsWindow(
        AppSettings settings,
        AppSettingsService settingsService,
        LayoutController layout,
        SidebarWindow sidebar,
        AutoStartService autostart,
        IMetricsService? metrics = null)
    {
        InitializeComponent();
        // Cap the height to the primary work area, less a small margin, so the
        // buttons stay on-screen.
        MaxHeight = Math.Max(300, MonitorGeometry.PrimaryWorkAreaDip().Height - 32);
        // metrics is the only optional dependency; when it is null, OnSave skips changing the live
        // poll interval.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _sidebar = sidebar ?? throw new ArgumentNullException(nameof(sidebar));
        _autostart = autostart ?? throw new ArgumentNullException(nameof(autostart));
        _metrics = metrics;
        // Runs after InitializeComponent because it writes into the named controls that call
        // creates.
        LoadValues();
    }

    private void LoadValues()
    {
        PollBox.Text = _settings.PollIntervalMs.ToString();
        PaddingLeftBox.Text = _settings.WidgetPaddingLeft.ToString();
        PaddingRightBox.Text = _settings.WidgetPaddingRight.ToString();
        PaddingTopBox.Text = _settings.WidgetPaddingTop.ToString();
        PaddingBottomBox.Text = _settings.WidgetPaddingBottom.ToString();
        GpuCheck.IsChecked = _settings.LoadGpu;
        DrivesCheck.IsChecked = _settings.LoadDrives;
        NetworkCheck.IsChecked = _settings.LoadNetwork;
        // Any stored theme other than "light" (ignoring case) is shown as Dark.
        SelectByLabel(ThemeBox, _settings.Theme.Equals("light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark");

        // Set before clearing and refilling the list, because assigning SelectedIndex below raises
        // OnScreenPicked.
        _loading = true;
        ScreenBox.Items.Clear();
        _screenIds.Clear();
        _screens.Clear();
        ScreenBox.Items.Add("Main screen (automatic)");
        _screenIds.Add(string.Empty);
        foreach (var (monitor, label) in MonitorGeometry.DescribeMonitors())
        {
            ScreenBox.Items.Add(label);
            _screenIds.Add(monitor.DeviceId);
            _screens.Add((monitor, label));
        }
        // The Length check keeps the automatic entry from matching; a saved id for a monitor that
        // is no longer attached gives -1, which falls back to item 0.
        var savedIndex = _screenIds.FindIndex(id =>
            id.Length > 0 && string.Equals(id, _settings.SidebarScreenId, StringComparison.OrdinalIgnoreCase));
        ScreenBox.SelectedIndex = savedIndex >= 0 ? savedIndex : 0;
        _loading = false;
        SelectByLabel(EdgeBox, _settings.SidebarEdge.Equals("left", StringComparison.OrdinalIgnoreCase) ? "Left" : "Right");
        CardFrameCheck.IsChecked = _settings.ShowCardFrame;
        // The stored fraction becomes a whole percent, e.g. 0.456 rounds to 46 and shows as "46%";
        // values outside 0–1 clamp to 0 or 100.
        SidebarOpacitySlider.Value = Math.Clamp(Math.Round(_settings.SidebarCardOpacity * 100), 0, 100);
        SidebarOpacityText.Text = $"{SidebarOpacitySlider.Value:0}%";
        SidebarTitleCheck.IsChecked = _settings.SidebarShowTitle;
        SidebarBackgroundCheck.IsChecked = _settings.SidebarBackground;
        AutoHideCheck.IsChecked = _settings.SidebarAutoHide;
        PinCheck.IsChecked = _settings.SidebarPinned;
        AutostartCheck.IsChecked = _settings.StartWithWindows;
        AutomaticUpdatesCheck.IsChecked = _settings.AutomaticUpdates;
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        // Runs only when the current application is the App type; it is async void because it is
        // an event handler.
        if (System.Windows.Application.Current is App app)
        {
            await app.CheckUpdatesAsync(manual: true);
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // Every field is parsed and validated before any setting is written, so a non-numeric
            // poll value (FormatException) or a bad padding value leaves _settings unchanged and
            // goes to the catch below.
            var poll = int.Parse(PollBox.Text.Trim());
            var padLeft = ReadPadding(PaddingLeftBox);
            var padRight = ReadPadding(PaddingRightBox);
            var padTop = ReadPadding(PaddingTopBox);
            var padBottom = ReadPadding(PaddingBottomBox);
            // Compared with the old values before they are overwritten; RefreshWidgetSpacing
            // receives the result.
            var layoutChanged = padLeft != _settings.WidgetPaddingLeft
                || padRight != _settings.WidgetPaddingRight
                || padTop != _settings.WidgetPaddingTop
                || padBottom != _settings.WidgetPaddingBottom;
            // Example: 100 becomes 200 and 90000 becomes 60000 milliseconds.
            poll = Math.Clamp(poll, 200, 60000);
            _settings.PollIntervalMs = poll;
            _settings.WidgetPaddingLeft = padLeft;
            _settings.WidgetPaddingRight = padRight;
            _settings.WidgetPaddingTop = padTop;
            _settings.WidgetPaddingBottom = padBottom;
            _settings.LoadGpu = GpuCheck.IsChecked == true;
            _settings.LoadDrives = DrivesCheck.IsChecked == true;
            _settings.LoadNetwork = NetworkCheck.IsChecked == true;
            var themeLabel = SelectedText(ThemeBox);
            _settings.Theme = themeLabel?.StartsWith("light", StringComparison.OrdinalIgnoreCase) == true ? "light" : "dark";
            var screenIdx = ScreenBox.SelectedIndex;
            // Index 0 and out-of-range indexes save an empty id, meaning automatic; index 2 saves
            // the device id of the second listed monitor.
            _settings.SidebarScreenId = screenIdx > 0 && screenIdx < _screenIds.Count
                ? _screenIds[screenIdx]
                : string.Empty;
            var edgeLabel = SelectedText(EdgeBox);
            _settings.SidebarEdge = edgeLabel?.StartsWith("left", StringComparison.OrdinalIgnoreCase) == true ? "left" : "right";
            _settings.ShowCardFrame = CardFrameCheck.IsChecked == true;
            // Converts the slider percent back to a fraction, e.g. 46 becomes 0.46.
            _settings.SidebarCardOpacity = Math.Clamp(SidebarOpacitySlider.Value / 100, 0, 1);
            _settings.SidebarShowTitle = SidebarTitleCheck.IsChecked == true;
            // Must be computed before the next line overwrites SidebarBackground, because it
            // decides whether the restart prompt appears.
            var backgroundChanged = _settings.SidebarBackground != (SidebarBackgroundCheck.IsChecked == true);
            _settings.SidebarBackground = SidebarBackgroundCheck.IsChecked == true;
            _settings.SidebarAutoHide = AutoHideCheck.IsChecked == true;
            _settings.SidebarPinned = PinCheck.IsChecked == true;
            _settings.StartWithWindows = AutostartCheck.IsChecked == true;
            _settings.AutomaticUpdates = AutomaticUpdatesCheck.IsChecked == true;
            // Settings are persisted first, then applied to the running components in the order
            // below.
            _settingsService.Save();
            _layout.RefreshWidgetSpacing(layoutChanged);
            // Apply the new interval to the live service immediately.
            _metrics?.ChangePollInterval(_settings.PollIntervalMs);
            _sidebar.ApplySettings();
            _layout.SetTheme(_settings.Theme.Equals("light", StringComparison.OrdinalIgnoreCase)
                ? ThemeKind.Light
                : ThemeKind.Dark);
            _autostart.Apply();
            // Each open WidgetWindow refreshes its card appearance from the updated settings.
            foreach (var window in System.Windows.Application.Current.Windows.OfType<WidgetWindow>())
            {
                window.RefreshCardAppearance();
            }

            // The dialog closes before the restart question is asked, so the message box appears
            // on its own.
            DialogResult = true;
            Close();
            if (backgroundChanged
                && System.Windows.MessageBox.Show(
                    "The sidebar background changes after a restart. Restart DeskStats now?",
                    "DeskStats",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question)
                    == System.Windows.MessageBoxResult.Yes)
            {
                // AllowClose is called before RestartApp so that the sidebar is cleared to close
                // as the application restarts.
                _sidebar.AllowClose();
                ((App)System.Windows.Application.Current).RestartApp();
            }
        }
        catch (Exception ex)
        {
            // Parse errors, the ArgumentException from ReadPadding, and failures from Save or the
            // apply calls all end here; when the failure comes before DialogResult is set, the
            // dialog stays open.
            System.Windows.MessageBox.Show($"Could not save settings:\n{ex.Message}", "DeskStats");
        }
    }

    private void OnIdentifyScreens(object sender, RoutedEventArgs e)
    {
        // Flashes every listed monitor with its label; the automatic entry is left out because
        // _screens holds monitors only.
        ScreenIdentifier.Show(_screens, 2.5);
    }

    private void OnScreenPicked(object sender, SelectionChangedEventArgs e)
    {
        // Item 0 is the automatic option; monitors start at 1. Flash the one
        // just picked so you can confirm you chose the right display.
        var idx = ScreenBox.SelectedIndex - 1;
        // Example: SelectedIndex 2 gives idx 1, which is the same monitor whose id sits at
        // _screenIds[2]; picking the automatic item gives -1, so nothing is shown.
        if (!_loading && idx >= 0 && idx < _screens.Count)
        {
            ScreenIdentifier.Show(new[] { _screens[idx] }, 2.5);
        }
    }

    private void OnSidebarOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged while the XAML is still loading, before the text block
        // field is assigned.
        if (SidebarOpacityText is not null)
            SidebarOpacityText.Text = $"{e.NewValue:0}%";
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Matches only ComboBoxItem entries, by their content text and ignoring case; when nothing
    /// matches, the current selection is left as it is.
    /// </summary>
    private static void SelectByLabel(ComboBox combo, string label)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem entry
                && string.Equals(entry.Content?.ToString(), label, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Returns null when nothing is selected or the item is not a ComboBoxItem; OnSave then falls
    /// back to the dark theme and the right edge.
    /// </summary>
    private static string? SelectedText(ComboBox combo) =>
        combo.SelectedItem is ComboBoxItem item ? item.Content?.ToString() : null;

    private static int ReadPadding(TextBox box)
    {
        // Example: " 12 " trims to 12 and passes; "-1", "101" or "abc" throw, and OnSave reports
        // the message to the user.
        if (!int.TryParse(box.Text.Trim(), out var value) || value is < 0 or > 100)
            throw new ArgumentException("Widget spacing must be a whole number from 0 to 100.");
        return value;
    }

    private void OnSpacingChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire for one box during loading, before the other named controls exist.
        if (SpacingSummary is null || PaddingLeftBox is null || PaddingRightBox is null || PaddingTopBox is null || PaddingBottomBox is null)
            return;
        // Unlike ReadPadding, this check does not trim or range-check, so the summary follows the
        // raw text; for example, left 8 and right 8 show a horizontal gap of 16px.
        if (int.TryParse(PaddingLeftBox.Text, out var l) && int.TryParse(PaddingRightBox.Text, out var r)
            && int.TryParse(PaddingTopBox.Text, out var t) && int.TryParse(PaddingBottomBox.Text, out var b))
        {
            SpacingSummary.Text = $"Horizontal gap: {l + r}px · Vertical gap: {t + b}px. Applies on Save.";
        }
        else
        {
            SpacingSummary.Text = "Enter 0–100 per side. Applies on Save.";
        }
    }
}
