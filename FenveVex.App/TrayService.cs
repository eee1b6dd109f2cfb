/*
 * Owns the notification-area icon and builds its right-click menu from scratch each time the menu
 * opens, so every checkmark and enabled state reflects the current layout, theme and sensor-driver
 * state. The same builder is handed to the sidebar window so it can offer the same app menu.
 * Almost every command delegates to the layout controller. This class itself handles only dialogs,
 * balloon hints, the elevated restart and shutdown. Double-clicking the icon toggles the sidebar,
 * and Dispose unhooks the menu handler before releasing the icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using FenveVex.Core.Diagnostics;
using FenveVex.Layouts;
using FenveVex.Monitoring;
using FenveVex.Monitoring.Hardware;
using FenveVex.SDK.Widgets;
using FenveVex.Theming;

namespace FenveVex.App;

public sealed class TrayService : IDisposable
{
    /// <summary>
    /// Categories to keep out of the Add widget menu.
    /// </summary>
    private static readonly HashSet<string> HiddenCategories = new(StringComparer.OrdinalIgnoreCase) { WidgetCategories.System };

    /// <summary>
    /// Target of nearly every menu command, and also the source of the layouts, instances and mode
    /// that the menu reads each time it is rebuilt.
    /// </summary>
    private readonly LayoutController _layout;
    private readonly IWidgetRegistry _registry;
    private readonly IThemeService _theme;
    private readonly SidebarWindow _sidebar;
    private readonly AppSettings _settings;
    private readonly AppSettingsService _settingsService;
    private readonly AutoStartService _autostart;
    /// <summary>
    /// Optional and never read here; it is only passed through to the app settings window, so it
    /// may be null.
    /// </summary>
    private readonly IMetricsService? _metrics;
    /// <summary>
    /// Created and owned by this instance and released in Dispose.
    /// </summary>
    private readonly TaskbarIcon _tray;

    public TrayService(
        LayoutController layout,
        IWidgetRegistry registry,
        IThemeService theme,
        SidebarWindow sidebar,
        AppSettings settings,
        AppSettingsService settingsService,
        AutoStartService autostart,
        IMetricsService? metrics = null)
    {
        // Every dependency except the metrics service is required; a null one fails construction
        // immediately.
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _sidebar = sidebar ?? throw new ArgumentNullException(nameof(sidebar));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _autostart = autostart ?? throw new ArgumentNullException(nameof(autostart));
        _metrics = metrics;

        _tray = new TaskbarIcon
        {
            Icon = AppIcons.CreateTrayIcon(),
            ToolTipText = "DeskStats",
            // The menu is built lazily at the moment it opens. ContextMenu stays non-null
            // so the tray icon still treats it as having a menu.
            ContextMenu = new ContextMenu(),
        };

        // Rebuilding on every open means item states never go stale after widgets, layouts or the
        // theme change elsewhere.
        _tray.ContextMenu.Opened += OnMenuOpened;
        _tray.TrayMouseDoubleClick += (_, _) => ToggleSidebar();
        // BuildMenu only appends items. Any caller that reuses a menu has to clear it first, as
        // OnMenuOpened does.
        _sidebar.SetAppMenuBuilder(BuildMenu);
    }

    /// <summary>Pop up a tray balloon.</summary>
    public void ShowHint(string message)
    {
        // A failed balloon is logged at debug level and swallowed, so a hint never breaks the
        // action that triggered it.
        try
        {
            _tray.ShowBalloonTip("DeskStats", message, BalloonIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Debug("Tray balloon failed: " + ex.Message);
        }
    }

    /// <summary>Show or hide the sidebar.</summary>
    public void ToggleSidebar()
    {
        // Hiding is unconditional; the docked-item check below applies only to showing.
        if (_sidebar.Visibility == Visibility.Visible)
        {
            _sidebar.Hide();
            return;
        }

        // Only show it if there is something to show.
        if (_layout.LayoutItems.Any(i => i.Placement.Docked && !i.Placement.Hidden))
        {
            // Reached only when at least one item is docked and not hidden. If every widget is
            // floating or hidden, a double-click while the sidebar is closed does nothing.
            _sidebar.Show();
        }
    }

    private void OnMenuOpened(object sender, RoutedEventArgs e)
    {
        // Only the tray's own menu is rebuilt; an Opened event from any other sender leaves the
        // items untouched.
        if (sender is not ContextMenu menu || menu != _tray.ContextMenu)
        {
            return;
        }

        // Without clearing, each opening would stack another full copy of the menu under the
        // previous one.
        menu.Items.Clear();
        BuildMenu(menu);
    }

    private void BuildMenu(ContextMenu menu)
    {
        // -- Add widget ------------------------------------------------------
        var add = new MenuItem { Header = "Add widget" };
        foreach (var category in _registry.Categories)
        {
            // `system` is hidden from the Add menu entirely.
            if (HiddenCategories.Contains(category))
            {
                continue;
            }

            // Category headers are capitalized for display, for example "network" becomes
            // "Network".
            var categoryItem = new MenuItem { Header = Capitalize(category) };
            // Widgets are sorted by display name. Their checkmarks show whether the layout
            // currently shows each widget, read at the moment the menu is built.
            foreach (var widget in _registry.ByCategory(category).OrderBy(w => w.DisplayName))
            {
                var item = new MenuItem
                {
                    Header = widget.DisplayName,
                    ToolTip = widget.Description,
                    IsCheckable = true,
                    IsChecked = _layout.IsWidgetShown(widget.Id),
                };
                // The click only toggles; the new checked state appears the next time the menu is
                // rebuilt.
                item.Click += (_, _) => _layout.ToggleWidget(widget.Id);
                categoryItem.Items.Add(item);
            }

            // A category with no widgets stays listed but is greyed out rather than dropped.
            categoryItem.IsEnabled = categoryItem.Items.Count > 0;
            add.Items.Add(categoryItem);
        }

        add.Items.Add(new Separator());
        var allHardware = new MenuItem { Header = "Show all hardware widgets" };
        allHardware.Click += (_, _) => _layout.ShowAllHardwareWidgets();
        add.Items.Add(allHardware);

        menu.Items.Add(add);

        // -- Layouts ---------------------------------------------------------
        var layouts = new MenuItem { Header = "Layouts" };
        // The active layout is matched case-insensitively, so "Gaming" and "gaming" both get the
        // checkmark.
        foreach (var layoutName in _layout.LayoutNames)
        {
            var item = new MenuItem
            {
                Header = layoutName,
                IsCheckable = true,
                IsChecked = layoutName.Equals(_layout.CurrentLayoutName, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) => _layout.ActivateLayout(layoutName);
            layouts.Items.Add(item);
        }

        layouts.Items.Add(new Separator());

        // "Save current as…" - copy the current arrangement into a named layout without
        // switching to it.
        var savePreset = new MenuItem { Header = "Save current as…" };
        savePreset.Click += (_, _) => SaveCurrentAs();
        layouts.Items.Add(savePreset);

        // Reset the active preset to the bundled defaults.
        if (LayoutPresets.IsPreset(_layout.CurrentLayoutName))
        {
            // Offered only while the active layout name is one of the built-in presets; custom
            // layouts have nothing to reset to.
            var resetPreset = new MenuItem { Header = $"Reset '{_layout.CurrentLayoutName}' to preset" };
            resetPreset.Click += (_, _) => _layout.ResetToPreset();
            layouts.Items.Add(resetPreset);
        }

        menu.Items.Add(layouts);

        // The two mode items act as a radio pair: exactly one is checked, depending on whether
        // sidebar mode is on.
        var sidebarMode = _layout.IsSidebarMode;
        var widgetsItem = new MenuItem
        {
            Header = "Switch to Widgets",
            IsCheckable = true,
            IsChecked = !sidebarMode,
        };
        widgetsItem.Click += (_, _) => _layout.SwitchToWidgets();
        menu.Items.Add(widgetsItem);

        var sidebarItem = new MenuItem
        {
            Header = "Switch to Sidebar",
            IsCheckable = true,
            IsChecked = sidebarMode,
        };
        sidebarItem.Click += (_, _) => _layout.SwitchToSidebar();
        menu.Items.Add(sidebarItem);

        menu.Items.Add(new Separator());

        // -- Theme -----------------------------------------------------------
        var theme = new MenuItem { Header = "Theme" };
        // Checkmarks come from the theme service, but the change is routed through the layout
        // controller.
        var dark = new MenuItem { Header = "Dark", IsCheckable = true, IsChecked = _theme.Current == ThemeKind.Dark };
        dark.Click += (_, _) => _layout.SetTheme(ThemeKind.Dark);
        theme.Items.Add(dark);

        var light = new MenuItem { Header = "Light", IsCheckable = true, IsChecked = _theme.Current == ThemeKind.Light };
        light.Click += (_, _) => _layout.SetTheme(ThemeKind.Light);
        theme.Items.Add(light);

        menu.Items.Add(theme);

        // -- Widgets (per-widget state) -------------------------------------
        var widgets = new MenuItem { Header = "Widgets" };
        // Each foreach iteration gets a fresh loop variable, so every click handler below acts on
        // its own instance, not the last one.
        var instances = _layout.LayoutItems;
        foreach (var current in instances)
        {
            // Renamed instances show by their title.
            var title = current.TitleOverride ?? _registry.Find(current.WidgetId)?.DisplayName ?? current.WidgetId;

            var itemMenu = new MenuItem { Header = title, ToolTip = current.WidgetId };

            // Show / Hide.
            if (current.Placement.Hidden)
            {
                // Hidden instances get only Show and Remove; detach, dock, click-through and
                // settings apply to visible instances.
                var show = new MenuItem { Header = "Show" };
                show.Click += (_, _) => _layout.ShowInstance(current.InstanceId);
                itemMenu.Items.Add(show);
            }
            else
            {
                var hide = new MenuItem { Header = "Hide" };
                hide.Click += (_, _) => _layout.HideInstance(current.InstanceId);
                itemMenu.Items.Add(hide);

                // Docked instances can be detached into a window; floating ones can be docked back
                // and made click-through.
                if (current.Placement.Docked)
                {
                    var detach = new MenuItem { Header = "Detach window" };
                    detach.Click += (_, _) => _layout.DetachInstance(current.InstanceId);
                    itemMenu.Items.Add(detach);
                }
                else
                {
                    var dock = new MenuItem { Header = "Dock to sidebar" };
                    dock.Click += (_, _) => _layout.DockInstance(current.InstanceId);
                    itemMenu.Items.Add(dock);

                    var clickThrough = new MenuItem
                    {
                        Header = "Click-through",
                        IsCheckable = true,
                        IsChecked = _layout.IsClickThrough(current.InstanceId)
                    };
                    // A checkable MenuItem toggles IsChecked before Click fires, so the value
                    // passed is the newly chosen state.
                    clickThrough.Click += (_, _) => _layout.SetClickThrough(current.InstanceId, clickThrough.IsChecked);
                    itemMenu.Items.Add(clickThrough);
                }

                // Per-widget settings.
                var settings = new MenuItem { Header = "Settings…" };
                settings.Click += (_, _) => _layout.OpenSettings(current.InstanceId);
                itemMenu.Items.Add(settings);
            }

            // Remove is offered whether the instance is hidden or visible.
            itemMenu.Items.Add(new Separator());

            var remove = new MenuItem { Header = "Remove" };
            remove.Click += (_, _) => _layout.RemoveInstance(current.InstanceId);
            itemMenu.Items.Add(remove);

            widgets.Items.Add(itemMenu);
        }

        // The submenu is greyed out when the layout has no instances at all.
        widgets.IsEnabled = instances.Count > 0;
        menu.Items.Add(widgets);

        // -- Reset widget positions -----------------------------------------
        var reset = new MenuItem { Header = "Reset widget positions" };
        // Enabled only when at least one widget is floating and visible, the only ones that have a
        // position to reset.
        reset.IsEnabled = instances.Any(i => !i.Placement.Docked && !i.Placement.Hidden);
        reset.Click += (_, _) => _layout.ResetFloatPositions();
        menu.Items.Add(reset);

        menu.Items.Add(new Separator());

        // -- CPU temperature (sensor driver) ----------------------------------
        // Only shown while the sensor driver is missing: install it when elevated,
        // otherwise offer a restart as administrator.
        if (SensorDriver.MissingReason is not null)
        {
            // An elevated process can install the driver directly; otherwise the only option
            // offered is relaunching as administrator.
            if (SensorDriver.IsElevated)
            {
                var installDriver = new MenuItem { Header = "Install sensor driver (CPU temperature)…" };
                installDriver.Click += async (_, _) =>
                {
                    ShowHint("Installing the PawnIO sensor driver… DeskStats restarts when it is done.");
                    // The first hint says the app restarts when installation is done. On failure,
                    // the installer's last message replaces it.
                    var ok = await SensorDriver.InstallPawnIOAsync();
                    if (!ok)
                    {
                        ShowHint(PawnIOInstaller.LastMessage);
                    }
                };
                menu.Items.Add(installDriver);
            }
            else
            {
                var elevate = new MenuItem { Header = "Restart as administrator (CPU sensors)" };
                elevate.Click += (_, _) =>
                {
                    try
                    {
                        // Relaunches the same executable with "--restarted" through the shell's
                        // runas verb. The executable name is the fallback when the process path is
                        // unknown.
                        var psi = new ProcessStartInfo(Environment.ProcessPath ?? "DeskStats.exe", "--restarted")
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                        };
                        // If the elevation prompt is declined, Process.Start throws before any
                        // shutdown step runs, so the current instance keeps running and only a
                        // warning is logged.
                        Process.Start(psi);
                        // Same teardown order as Exit: dispose the layout, let the sidebar
                        // actually close, then shut the application down.
                        _layout.Dispose();
                        _sidebar.AllowClose();
                        Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Elevated restart cancelled: " + ex.Message);
                    }
                };
                menu.Items.Add(elevate);
            }
            menu.Items.Add(new Separator());
        }

        // -- Diagnostics ------------------------------------------------------
        // Opens the "what DeskStats detected on this PC" report. Handy for checking a
        // widget that looks wrong, and for sending to support.
        var report = new MenuItem
        {
            Header = "Hardware report…",
            ToolTip = "What DeskStats detected on this PC (for checking or support).",
        };
        report.Click += (_, _) =>
        {
            // The report file is written some time after startup, so it may not exist yet when
            // clicked.
            var path = HardwareReport.FilePath;
            if (!File.Exists(path))
            {
                ShowHint("The hardware report is created a few seconds after DeskStats starts.");
                return;
            }

            try
            {
                // Shell execution opens the report in whatever program is associated with its file
                // type.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Warn("Could not open hardware report: " + ex.Message);
            }
        };
        menu.Items.Add(report);

        // -- App settings ----------------------------------------------------
        var appSettings = new MenuItem { Header = "App settings…" };
        appSettings.Click += (_, _) => OpenAppSettings();
        menu.Items.Add(appSettings);

        // -- About / exit ----------------------------------------------------
        var about = new MenuItem { Header = "About DeskStats" };
        var updates = new MenuItem { Header = "Check for updates…" };
        updates.Click += async (_, _) =>
        {
            // The update check runs only when the current application is this app's App class;
            // otherwise the click does nothing.
            if (Application.Current is App application)
            {
                await application.CheckUpdatesAsync(manual: true);
            }
        };
        menu.Items.Add(updates);

        about.Click += (_, _) => ShowAbout();
        menu.Items.Add(about);

        var exit = new MenuItem { Header = "Exit" };
        exit.Click += (_, _) =>
        {
            // The sidebar must be allowed to close before Shutdown, and the layout is disposed
            // first so it is torn down before the windows go away.
            _layout.Dispose();
            _sidebar.AllowClose();
            Application.Current.Shutdown();
        };
        menu.Items.Add(exit);
    }

    /// <summary>Ask for a name and copy the current arrangement into a new layout.</summary>
    private void SaveCurrentAs()
    {
        // The name field starts empty.
        var dialog = new NameDialog("Save layout as…", "");
        ApplyOwner(dialog);
        // ShowDialog returns null or false on cancel or close, so only a confirmed name continues.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A false result means the name belongs to a built-in preset; nothing is saved and the
        // user is warned.
        if (!_layout.SaveCurrentAs(dialog.ResultName))
        {
            MessageBox.Show(
                "That name is reserved for a built-in preset. Pick another name.",
                "DeskStats",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OpenAppSettings()
    {
        // The settings window receives the same shared settings, layout, sidebar and services this
        // class holds, so its changes act on the live objects.
        var window = new AppSettingsWindow(_settings, _settingsService, _layout, _sidebar, _autostart, _metrics);
        ApplyOwner(window);
        window.ShowDialog();
    }

    private void ShowAbout()
    {
        var window = new AboutWindow();
        ApplyOwner(window);
        window.ShowDialog();
    }

    /// <summary>Float dialogs above the desktop but with the sidebar as owner when open.</summary>
    private void ApplyOwner(Window window)
    {
        // Dialogs are always topmost, but the sidebar becomes their owner only while it is
        // visible, since a hidden window cannot own a shown dialog.
        window.Topmost = true;
        if (_sidebar.IsVisible)
        {
            window.Owner = _sidebar;
        }
    }

    /// <summary>
    /// Null or empty input is returned unchanged; otherwise only the first character is
    /// upper-cased, so "cpu" becomes "Cpu".
    /// </summary>
    private static string Capitalize(string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    public void Dispose()
    {
        // The handler is detached before the icon is disposed, so a late Opened event cannot
        // rebuild a menu on a released icon.
        _tray.ContextMenu.Opened -= OnMenuOpened;
        _tray.Dispose();
    }
}
