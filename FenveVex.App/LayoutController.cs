using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenveVex.Core.Diagnostics;
using FenveVex.Layouts;
using FenveVex.Layouts.Models;
using FenveVex.SDK.Hosting;
using FenveVex.SDK.Widgets;
using FenveVex.SDK.WindowManagement;
using FenveVex.Theming;
using FenveVex.Theming.Native;

namespace FenveVex.App;

/// <summary>
/// Drives the active layout: arranging widgets into the sidebar (docked) or floating windows (detached),
/// adding/removing instances, switching layouts and theme, and persisting changes.
/// </summary>
public sealed class LayoutController : IDisposable
{
    /// <summary>The default widget set — used to seed a layout that has none yet.</summary>
    public static readonly string[] DefaultWidgetIds =
        ["cpu", "gpu", "ram", "network", "drive", "sensors", "power"];

    /// <summary>
    /// Only materialized (shown) instances live here. A hidden item keeps its LayoutItem but has no
    /// entry, so lookups through FindInstance return null for it.
    /// </summary>
    private readonly Dictionary<Guid, WidgetInstance> _instances = new();
    /// <summary>
    /// Maps an instance id to its floating window id. Invariant: a docked instance has no entry
    /// here (see the sweep in SwitchToSidebar).
    /// </summary>
    private readonly Dictionary<Guid, Guid> _detachedWindows = new(); // instance id → window id
    /// <summary>
    /// Filled by Materialize only when every visible detached item is auto-placed. It stays filled
    /// after that, so a later size change on one of these ids can rerun the batch until
    /// BeginManualPlacement clears it.
    /// </summary>
    private readonly HashSet<Guid> _initialArrangement = [];          // detached widgets being arranged right now
    // Widgets that have been explicitly dropped as a task. Their spacing pass may show initial overlap
    // and resolve it locally, but it must never turn that initial auto-placement into a baseline for
    // future passes. Otherwise a widget that has not changed can be pushed around whenever another grows.
    private readonly HashSet<Guid> _droppedWidgets = [];

    private readonly IServiceProvider _services;
    private readonly IWidgetRegistry _registry;
    private readonly ILayoutService _layouts;
    private readonly SidebarWindow _sidebar;
    private readonly IWidgetWindowService _widgetWindows;
    private readonly IThemeService _theme;
    private readonly AppSettings _settings;
    private readonly AppSettingsService _settingsService;
    private Layout _current;
    /// <summary>
    /// Set by SwitchToWidgets. While it is true, ResolveAutoPlace stops reserving the sidebar's
    /// strip, because the sidebar is about to hide.
    /// </summary>
    private bool _layingOutAll;          // true while we go through the whole stack at once
    private CancellationTokenSource? _saveCts;
    /// <summary>
    /// Re-entry guard for ArrangeInitialWindows. Moving windows during the arrangement can raise
    /// size changes that would otherwise call it again.
    /// </summary>
    private bool _arrangingInitial;      // true while we lay out the very first arrangement
    /// <summary>
    /// Once this is set, ScheduleSave, QueueWidgetSpacing and OnHostClosed all return early. The
    /// only layout write left is the one in Dispose.
    /// </summary>
    private bool _tearingDown;           // true from Dispose — no host lifecycle event may write the layout any more
    /// <summary>
    /// Coalesces spacing requests: at most one spacing pass waits on the dispatcher at a time.
    /// </summary>
    private bool _spacingQueued;
    /// <summary>
    /// True while a spacing pass moves windows. Size callbacks raised by those moves must neither
    /// queue another pass nor mark widgets as dropped.
    /// </summary>
    private bool _adjustingSpacing;
    /// <summary>
    /// Consumed (reset to false) by the next spacing pass.
    /// </summary>
    private bool _forceCompactSpacing;

    public LayoutController(
        IServiceProvider services,
        IWidgetRegistry registry,
        ILayoutService layouts,
        SidebarWindow sidebar,
        IWidgetWindowService widgetWindows,
        IThemeService theme,
        AppSettings settings,
        AppSettingsService settingsService)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
        _sidebar = sidebar ?? throw new ArgumentNullException(nameof(sidebar));
        _widgetWindows = widgetWindows ?? throw new ArgumentNullException(nameof(widgetWindows));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));

        // Only seeds the field. Nothing is shown until ApplyActiveLayout or Materialize runs.
        _current = _layouts.ActiveLayout;
    }

    /// <summary>Name of the layout currently on screen. Used to dim the active entry in the menu.</summary>
    public string CurrentLayoutName => _current.Name;

    /// <summary>True if at least one widget on the current layout is visible. Drives the "hide all"
    /// entry — hiding a widget that is already hidden would be a no-op and the menu would look broken.</summary>
    public bool HasVisibleWidgets => _current.Items.Any(i => !i.Placement.Hidden);

    /// <summary>All layout names (presets + user ones). Both menus rebuild their entries from this.</summary>
    public IReadOnlyList<string> LayoutNames => _layouts.LayoutNames;

    /// <summary>All widget instances currently in the layout (docked and floating), sorted by title.
    /// Used by the tray's "Widgets" submenu.</summary>
    public IReadOnlyList<WidgetInstance> Instances =>
        _instances.Values.OrderBy(i => i.EffectiveTitle, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Returns the layout items in their current order.</summary>
    public IReadOnlyList<LayoutItem> LayoutItems => _current.Items;

    /// <summary>Whether a layout item is currently docked in the sidebar.</summary>
    public bool IsDocked(Guid instanceId) => FindItem(instanceId)?.Placement.Docked ?? false;

    /// <summary>Whether a widget is currently hidden. Distinct from being floating or docked.</summary>
    public bool IsHidden(Guid instanceId) => FindItem(instanceId)?.Placement.Hidden ?? false;

    /// <summary>Whether a detached widget's width and height follow the dynamic grid.</summary>
    public bool IsGridSnapEnabled(Guid instanceId) => FindItem(instanceId)?.Placement.SnapToGrid ?? true;

    // ---------------- Layouts ----------------

    /// <summary>Reloads the active layout from the service and materializes it into the UI.</summary>
    public void ApplyActiveLayout()
    {
        // Re-reads the active layout, because the service may have switched it since construction.
        _current = _layouts.ActiveLayout;
        // Seeding must run before Materialize so the default widgets get windows in this same
        // pass.
        EnsureDefaultWidgets();
        Materialize();
        // Materialize does not queue spacing itself, so startup asks for one pass once the windows
        // exist.
        QueueWidgetSpacing();
    }

    /// <summary>Shows every default hardware widget that isn't currently visible: a hidden instance is
    /// shown again, a missing one is added — docked in sidebar mode, floating in widgets mode.</summary>
    public void ShowAllHardwareWidgets()
    {
        foreach (var id in DefaultWidgetIds)
        {
            // A widget id counts as shown if any of its instances is visible. Such an id is
            // skipped, so visible duplicates are never added.
            if (IsWidgetShown(id))
                continue;
            // No visible instance exists for this id, so any match found here is a hidden
            // instance. The first one is brought back.
            var hidden = _current.Items.FirstOrDefault(i => i.WidgetId.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (hidden is not null) ShowInstance(hidden.InstanceId);
            else AddWidget(id, docked: IsSidebarMode);
        }
        // AddWidget and ShowInstance each schedule a save too. Because the save is debounced, this
        // one only restarts the 500 ms delay.
        ScheduleSave();
    }

    private void EnsureDefaultWidgets()
    {
        // A layout with items — or one the user deliberately saved empty — is left alone; only a
        // genuinely fresh install gets the hardware widgets seeded into it.
        if (_current.Items.Count > 0 || _current.HasSavedState)
            return;
        foreach (var id in DefaultWidgetIds)
        {
            // Ids with no registered widget are skipped rather than seeded, so they never reach
            // Materialize as unknown rows.
            if (_registry.Find(id) is null)
                continue;
            // The new item is added straight to the layout's list. Materialize creates its view
            // and window afterwards.
            _current.Items.Add(new LayoutItem
            {
                WidgetId = id,
                SettingsJson = string.Empty,
                Placement = IsSidebarMode
                    ? new WidgetPlacement { Docked = true }
                    : new WidgetPlacement { Docked = false, AutoPlace = true, Layer = "normal" }
            });
        }
        Log.Info($"Layout '{_current.Name}' was empty — added the default hardware widgets.");
        // Writes the seeded set, so the next launch sees a saved state with items and does not
        // seed again.
        ScheduleSave();
    }

    /// <summary>Whether a widget is currently click-through.</summary>
    public bool IsClickThrough(Guid instanceId) => FindItem(instanceId)?.Placement.ClickThrough ?? false;

    /// <summary>Turns click-through on or off for a detached widget's live window.</summary>
    public void SetClickThrough(Guid instanceId, bool clickThrough)
    {
        if (_detachedWindows.TryGetValue(instanceId, out var windowId))
            _widgetWindows.SetClickThrough(windowId, clickThrough);
    }

    /// <summary>Whether a widget — by its gallery id, so removed-and-rebuilt instances count the same —
    /// is currently on the screen. Drives the gallery's per-card show/hide button.</summary>
    public bool IsWidgetShown(string widgetId) =>
        _current.Items.Any(i => !i.Placement.Hidden && i.WidgetId.Equals(widgetId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Toggles a widget by its gallery id: hides every visible instance with that id if any;
    /// otherwise shows the first hidden instance; if there are no instances at all, adds one. The gallery
    /// uses this instead of keying off an instance id, so the same widget can be added, hidden, and
    /// brought back later without bookkeeping on the gallery side.</summary>
    public void ToggleWidget(string widgetId)
    {
        // Copied into a list so the Hide loop below changes placements, not the sequence it walks.
        var instances = _current.Items.Where(i => i.WidgetId.Equals(widgetId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (instances.Any(i => !i.Placement.Hidden))
        {
            // Mirror the window's "Hide" — ALL instances of this widget, or none.
            foreach (var visible in instances.Where(i => !i.Placement.Hidden))
                HideInstance(visible.InstanceId);
            return;
        }

        // All instances are hidden at this point, so the first one in layout order is the one
        // revived.
        var hidden = instances.FirstOrDefault();
        if (hidden is not null)
        {
            // Bring it back into the current display mode rather than trying to remember whether it
            // was floating or docked when it got hidden; the user's mode wins.
            hidden.Placement.Docked = IsSidebarMode;
            if (!IsSidebarMode) hidden.Placement.AutoPlace = true;
            ShowInstance(hidden.InstanceId);
        }
        else AddWidget(widgetId, docked: IsSidebarMode);
    }

    /// <summary>Switches to a different layout (loads from disk and materializes). Returns false if
    /// the name is not an existing layout.</summary>
    public bool ActivateLayout(string name)
    {
        SavePendingNow();
        // Activate returns false for an unknown name. In that case the current layout, theme and
        // settings stay untouched.
        if (!_layouts.Activate(name))
        {
            Log.Warn($"ActivateLayout: unknown layout '{name}'");
            return false;
        }
        _current = _layouts.ActiveLayout;
        // The theme is applied before Materialize, so the new windows are created under the
        // layout's own theme.
        ApplyLayoutTheme();
        // Recorded in app settings so the next launch opens this layout.
        _settings.ActiveLayout = _current.Name;
        _settingsService.Save();
        // Materialize is not followed by EnsureDefaultWidgets here, so an empty layout stays empty
        // after a switch.
        Materialize();
        Log.Info($"Layout controller switched to '{name}' ({_current.Items.Count} items)");
        return true;
    }

    /// <summary>
    /// Saves the current layout under a new name and makes it active. Returns false if the name is
    /// empty or would shadow a preset.
    /// </summary>
    public bool SaveCurrentAs(string name)
    {
        // The name is rejected when blank or a preset name, because saving it would shadow a
        // preset's shipped state.
        if (string.IsNullOrWhiteSpace(name) || LayoutPresets.IsPreset(name))
        {
            Log.Warn($"SaveCurrentAs: '{name}' is empty or collides with a preset.");
            return false;
        }

        try
        {
            SavePendingNow();
            // SaveAs writes the copy under the new name. SaveActive then writes a clone, so later
            // edits to _current do not alias the stored object.
            _layouts.SaveAs(_current, name);
            // Make it current by name so the next launch opens it.
            _layouts.SaveActive(_current.Clone());
            _settings.ActiveLayout = _current.Name;
            _settingsService.Save();
            Log.Info($"Saved current layout as '{name}'");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as false, so a menu action never throws.
            Log.Error($"SaveCurrentAs failed for '{name}'", ex);
            return false;
        }
    }

    /// <summary>Applies a color theme to all windows (including detached widgets) and persists it with the layout.</summary>
    public void SetTheme(ThemeKind kind)
    {
        // Applied to application resources, so every open window, detached ones included, picks
        // the theme up.
        _theme.Apply(Application.Current.Resources, kind);
        // Only dark maps to "dark"; every other kind is stored as "light".
        _settings.Theme = kind == ThemeKind.Dark ? "dark" : "light";
        _settingsService.Save();
        // Also copied onto the layout, so ApplyLayoutTheme brings it back when this layout is
        // activated later.
        _current.Theme = _settings.Theme;
        ScheduleSave();
    }

    // A layout that saved its own color mode switches on load. Without it a preset would keep
    // the app theme it was exported under, which is rarely what the user expects from a layout.
    // Layouts saved without one leave it alone, so nothing that worked before changes.
    private void ApplyLayoutTheme()
    {
        // A blank Theme means the layout carries no theme of its own, so the app theme stays as it
        // is.
        if (string.IsNullOrWhiteSpace(_current.Theme)) { return; }
        // Only "light" (case-insensitive) selects Light. Any other non-blank value, misspellings
        // included, selects Dark.
        var kind = _current.Theme.Equals("light", StringComparison.OrdinalIgnoreCase)
            ? ThemeKind.Light
            : ThemeKind.Dark;
        _theme.Apply(Application.Current.Resources, kind);
    }

    // ---------------- Materialization ----------------

    /// <summary>Creates a view + window for each item in the current layout. Called at startup and when switching layouts.</summary>
    public void Materialize()
    {
        StartupTrace.Mark($"materialize: {_current.Items.Count} item(s)");
        // Old windows and views are torn down first. ClearRuntime unhooks the Closed handlers
        // before closing, so those closes do not delete items from the new layout.
        ClearRuntime();

        // When every visible detached widget of a layout is auto-placed, they are arranged together as one
        // batch before their windows are created. Ones with saved coordinates keep them; a mix of both
        // resolves the auto-placed ones one by one in MaterializeItem.
        _initialArrangement.Clear();
        var detached = _current.Items.Where(i => !i.Placement.Docked && !i.Placement.Hidden).ToArray();
        // The batch path runs only when every visible detached item is auto-placed. With a single
        // saved position in the mix, each auto-placed item is resolved on its own instead.
        if (detached.Length > 0 && detached.All(i => i.Placement.AutoPlace))
        {
            foreach (var pending in detached)
                _initialArrangement.Add(pending.InstanceId);
            // Positions are computed before any window exists, so in this pass the heights are the
            // estimates stored on the items.
            ArrangeInitialWindows();
        }

        var removedUnknown = false;
        // Iterates over a copy, because unknown items are removed from the list inside the loop.
        foreach (var item in _current.Items.ToArray())
        {
            // Hidden items get no view and no window. ShowInstance materializes them later.
            if (item.Placement.Hidden) { StartupTrace.Mark($"materialize '{item.WidgetId}' (hidden)"); continue; }
            if (MaterializeItem(item) is null)
            {
                // An instance whose widget id isn't registered (plugin removed or id renamed) is
                // dropped from the layout snapshot instead of left behind as a dead row in the
                // tray's Widgets submenu that Show / Hide / Remove silently no-op on.
                Log.Warn($"Materialize: skipping unknown widget id '{item.WidgetId}'");
                _current.Items.Remove(item);
                removedUnknown = true;
                continue;
            }
            StartupTrace.Mark($"materialize '{item.WidgetId}' ({(item.Placement.Docked ? "docked" : "detached")})");
        }
        // A single save covers every unknown item removed in this pass.
        if (removedUnknown) { ScheduleSave(); }

        // Runs after all items are placed, so the sidebar shows only when a visible docked item
        // exists.
        SyncSidebarVisibility();
        StartupTrace.Mark("materialize done");
    }

    private WidgetInstance? MaterializeItem(LayoutItem item)
    {
        var widget = _registry.Find(item.WidgetId);
        // Null here tells callers the widget id is not registered. No instance, view or handler
        // has been created yet.
        if (widget is null) { return null; }

        WidgetSettings settings;
        // A null result, as well as a thrown exception, falls back to the widget's defaults.
        // Either way the instance is always created with settings.
        try { settings = widget.DeserializeSettings(item.SettingsJson) ?? widget.CreateDefaultSettings(); }
        catch (Exception ex)
        {
            Log.Warn($"Materialize: settings for '{item.WidgetId}' invalid — using defaults. {ex.Message}");
            settings = widget.CreateDefaultSettings();
        }

        var instance = new WidgetInstance
        {
            Id = item.InstanceId,
            WidgetId = item.WidgetId,
            Widget = widget,
            Services = _services,
            Settings = settings,
            TitleOverride = item.TitleOverride
        };

        widget.CreateView(instance);
        // Large size is a 1.35x layout transform: a view measuring 200 x 100 takes up 270 x 135.
        instance.View.LayoutTransform = new ScaleTransform(
            item.Placement.LargeSize ? 1.35 : 1,
            item.Placement.LargeSize ? 1.35 : 1);
        // Every settings change serializes back into the item and schedules a save, through
        // PersistSettings.
        instance.ViewModel.SettingsChanged += (_, _) => PersistSettings(instance);
        // The instance id equals the item's InstanceId, so FindItem and FindInstance use the same
        // key.
        _instances[instance.Id] = instance;

        if (item.Placement.Docked)
        {
            _sidebar.AddItem(instance);
        }
        else
        {
            if (item.Placement.AutoPlace)
            {
                // Freshly auto-placed widgets are arranged together instead (see ArrangeInitialWindows
                // in Materialize); anything adopted later — an explicit Detach, which clears AutoPlace —
                // still resolves against the rest of the canvas the normal way.
                if (_initialArrangement.Contains(item.InstanceId))
                {
                    // The batch arrangement positions every part. Clearing AutoPlace here avoids a
                    // later, incremental pass against unrelated widgets being misread as a layout.
                    item.Placement.AutoPlace = false;
                }
                else
                {
                    ResolveAutoPlace(item, instance.View, measure: true);
                }
                // AutoPlace was cleared above, and that change has to reach disk, or the item
                // would be auto-placed again next session.
                ScheduleSave();
            }
            // This may still end up docked if creating the window throws; see HostFloatingOrDock.
            HostFloatingOrDock(instance, item);
        }
        return instance;
    }

    private void SyncSidebarVisibility()
    {
        // Hidden docked items do not count. A sidebar whose docked items are all hidden is hidden
        // itself.
        var hasDocked = _current.Items.Any(i => i.Placement.Docked && !i.Placement.Hidden);
        if (hasDocked)
        {
            if (!_sidebar.IsVisible)
            {
                _sidebar.Show();
                Log.Info("Sidebar shown (has visible docked widgets).");
            }
            // Floating widgets covered by the sidebar are moved clear of it once, on the dispatcher.
            _sidebar.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                MoveFloatingWidgetsClearOfSidebar);
        }
        else if (_sidebar.IsVisible)
        {
            _sidebar.Hide();
            Log.Info("Sidebar hidden (no visible docked widgets).");
        }
    }

    // Every visible floating widget that overlaps the visible sidebar moves to the first free spot in the
    // work area of the sidebar's monitor — rows top-to-bottom, each scanned left-to-right. If no spot is
    // free, it goes beside the sidebar on its current row and may overlap another widget.
    private void MoveFloatingWidgetsClearOfSidebar()
    {
        // The sidebar may have hidden, or teardown may have started, between the post and the run.
        if (_tearingDown || !_sidebar.IsVisible) { return; }
        // Forces layout now, so ActualWidth and ActualHeight describe the sidebar as it is
        // currently shown.
        _sidebar.UpdateLayout();
        var sidebar = new Rect(_sidebar.Left, _sidebar.Top, _sidebar.ActualWidth, _sidebar.ActualHeight);
        // A sidebar with no size cannot overlap anything. Bailing out here also keeps the scan
        // below from using an empty rect.
        if (sidebar.IsEmpty || sidebar.Width <= 0 || sidebar.Height <= 0) { return; }

        // These moves are deliberate. Clearing the initial batch stops size changes they cause
        // from re-running ArrangeInitialWindows and undoing them.
        BeginManualPlacement();
        var detachedWindows = _detachedWindows.Values
            .Select(id => _widgetWindows.TryGetHost(id, out var host) ? host as WidgetWindow : null)
            .Where(window => window is not null && window.IsVisible)
            .Cast<WidgetWindow>()
            .ToArray();
        foreach (var window in detachedWindows)
        {
            var widget = new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
            if (!widget.IntersectsWith(sidebar))
            {
                continue;
            }

            // The monitor is taken from a point at the sidebar's horizontal centre, 20 DIP below
            // its top. If no monitor is found there, the primary work area is used.
            var work = MonitorGeometry.MonitorAt(new Point(sidebar.Left + sidebar.Width / 2, sidebar.Top + 20))?.WorkAreaDip
                ?? MonitorGeometry.PrimaryWorkAreaDip();
            // The sidebar itself is one of the obstacles, so a chosen spot can never fall back
            // under it.
            var others = detachedWindows
                .Where(w => !ReferenceEquals(w, window))
                .Select(w => new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight))
                .Append(sidebar)
                .ToArray();

            const double margin = 12;
            // Find an open spot anywhere in the work area — rows top-to-bottom each scanned left-to-
            // right, first free one wins.
            Point? freeSpot = null;
            // The grid steps 12 DIP both ways. For example, a 320-wide widget on a 1920-wide work
            // area tries x = 12, 24, … up to 1588.
            for (double y = work.Top + margin; y + widget.Height <= work.Bottom - margin && freeSpot is null; y += margin)
            {
                for (double x = work.Left + margin; x + widget.Width <= work.Right - margin; x += margin)
                {
                    var candidate = new Rect(x, y, widget.Width, widget.Height);
                    // Inflating by 6 on each side means a spot is free only with at least 6 DIP of
                    // clearance to every other rect.
                    candidate.Inflate(6, 6);
                    if (others.All(o => !candidate.IntersectsWith(o)))
                    {
                        freeSpot = new Point(x, y);
                        break;
                    }
                }
            }
            Point fallback;
            if (freeSpot is { } chosen)
            {
                fallback = chosen;
            }
            else
            {
                // No free spot anywhere in the work area — accept an overlap and put it beside the
                // sidebar, on the widget's current row.
                fallback = sidebar.Left - widget.Width - margin >= work.Left
                    ? new Point(sidebar.Left - widget.Width - margin, widget.Top)
                    : new Point(sidebar.Right + margin, widget.Top);
            }
            window.MoveTo(fallback.X, fallback.Y);
            // Writes the new position back into the layout through the window's own placement
            // capture.
            window.CapturePlacement();
        }
        // A save is scheduled even when nothing moved. The debounce makes the extra call cheap.
        ScheduleSave();
    }

    /// <summary>Creates a new instance from the gallery (or settings) and shows it immediately.
    /// A null <paramref name="placement"/> derives the placement from <paramref name="docked"/>.</summary>
    public WidgetInstance? AddWidget(string widgetId, bool docked = false, WidgetSettings? settings = null, string? titleOverride = null, WidgetPlacement? placement = null)
    {
        var widget = _registry.Find(widgetId);
        if (widget is null)
        {
            Log.Warn($"AddWidget: unknown widget id '{widgetId}'");
            return null;
        }

        // Passed-in settings are used as given. Only a null value gets the widget's defaults.
        settings ??= widget.CreateDefaultSettings();
        var instance = new WidgetInstance
        {
            WidgetId = widgetId,
            Widget = widget,
            Services = _services,
            Settings = settings,
            TitleOverride = titleOverride
        };

        widget.CreateView(instance);
        // The handler is attached before the item exists, so it relies on PersistSettings ignoring
        // ids it cannot find.
        instance.ViewModel.SettingsChanged += (_, _) => PersistSettings(instance);

        var item = new LayoutItem
        {
            InstanceId = instance.Id,
            WidgetId = widgetId,
            TitleOverride = titleOverride,
            SettingsJson = widget.SerializeSettings(instance.Settings),
            Placement = placement ?? (docked
                ? new WidgetPlacement { Docked = true }
                : new WidgetPlacement { Docked = false, AutoPlace = true, Layer = "normal" })
        };
        // The item is added before hosting, so HostFloatingOrDock can still flip it to docked.
        // ResolveAutoPlace skips this item by reference.
        _current.Items.Add(item);
        _instances[instance.Id] = instance;

        if (item.Placement.Docked)
        {
            _sidebar.AddItem(instance);
        }
        else
        {
            if (item.Placement.AutoPlace)
            {
                ResolveAutoPlace(item, instance.View, measure: true);
            }
            HostFloatingOrDock(instance, item);
        }

        Log.Info($"Added widget '{widgetId}' ({(item.Placement.Docked ? "docked" : "floating")})");
        ScheduleSave();
        // Runs after hosting, so it sees the final docked state, including a fallback dock.
        SyncSidebarVisibility();
        return instance;
    }

    /// <summary>
    /// Adds a copy of an existing instance: same widget, title and settings, and — for a floating
    /// one — the same size, layer, click-through, opacity and theme, nudged a little so the copy is
    /// visible rather than sitting exactly on top of the original.
    /// </summary>
    public WidgetInstance? DuplicateWidget(Guid instanceId)
    {
        var source = FindInstance(instanceId);
        if (source is null) { return null; }

        var item = FindItem(instanceId);
        // If there is no layout item, the copy is treated as floating, and AddWidget gives it the
        // default auto-placed placement.
        var docked = item?.Placement.Docked ?? false;

        WidgetSettings? settings = null;
        try
        {
            // Copy through the widget's own (de)serializer so nested settings are independent
            // graphs, not a second reference to the same ones.
            settings = source.Widget.DeserializeSettings(source.Widget.SerializeSettings(source.Settings));
        }
        catch (Exception ex)
        {
            Log.Warn($"DuplicateWidget: could not copy settings — using defaults. {ex.Message}");
        }

        // Preserve everything the user configured on a floating widget.
        WidgetPlacement? placement = null;
        if (!docked && item is not null)
        {
            var original = item.Placement;
            placement = new WidgetPlacement
            {
                Docked = false,
                X = original.X + 28,
                Y = original.Y + 28,
                MonitorDeviceId = original.MonitorDeviceId,
                MonitorOffsetX = original.MonitorOffsetX + 28,
                MonitorOffsetY = original.MonitorOffsetY + 28,
                HeightLimit = original.HeightLimit,
                Width = original.Width,
                Height = original.Height,
                Opacity = original.Opacity,
                AlwaysOnTop = original.AlwaysOnTop,
                Layer = original.Layer,
                Theme = original.Theme,
                LargeSize = original.LargeSize,
                ClickThrough = original.ClickThrough,
                SnapToGrid = original.SnapToGrid,
                MonitorIndex = original.MonitorIndex
            };
        }

        return AddWidget(source.WidgetId, docked, settings, source.TitleOverride, placement);
    }

    /// <summary>Moves a docked instance back to a floating window at an auto-chosen position.
    /// Returns false if it is not docked.</summary>
    public bool DetachInstance(Guid instanceId)
    {
        var item = FindItem(instanceId);
        var instance = FindInstance(instanceId);
        // Hidden and already-floating items are refused. Only a visible, docked, materialized
        // instance can detach.
        if (item is null || instance is null || !item.Placement.Docked) { return false; }

        // The view leaves the sidebar before HostDetached puts it into a window. A view can have
        // only one parent.
        _sidebar.RemoveItem(instanceId);
        item.Placement.Docked = false;
        item.Placement.AutoPlace = true;
        // An existing layer is kept; only a missing one becomes "normal".
        item.Placement.Layer ??= "normal";
        // ResolveAutoPlace clears AutoPlace again once it has chosen a spot.
        ResolveAutoPlace(item, instance.View, measure: true);
        HostFloatingOrDock(instance, item);
        Log.Info($"Detached widget '{instance.EffectiveTitle}' to {item.Placement.X:0},{item.Placement.Y:0}");
        ScheduleSave();
        SyncSidebarVisibility();
        return true;
    }

    /// <summary>True when the widgets are displayed in the sidebar (sticky mode).</summary>
    public bool IsSidebarMode => _settings.DisplayMode.Equals("sidebar", StringComparison.OrdinalIgnoreCase);

    /// <summary>Switches to sidebar mode: dock every detached, visible widget into the sidebar and
    /// remember the choice across restarts.</summary>
    public void SwitchToSidebar()
    {
        _settings.DisplayMode = "sidebar";
        _settingsService.Save();
        // Each failure is caught per item, so one widget that cannot dock does not stop the rest.
        foreach (var item in _current.Items.ToArray())        // snapshot: DockInstance mutates the list it's iterated
            if (!item.Placement.Docked && !item.Placement.Hidden)
                try { DockInstance(item.InstanceId); }
                catch (Exception ex) { Log.Error($"Could not dock '{item.WidgetId}' into the sidebar.", ex); }
        // Defensive sweep: a docked widget must not keep a floating window open as well, or the sidebar
        // shows a duplicate of a window that stays on the desktop. Invariant: item.Placement.Docked == true ⇒
        // no _detachedWindows entry for that instance.
        foreach (var item in _current.Items.ToArray())
        {
            // Remove runs first, so a failed close below still leaves the map consistent with
            // Docked.
            if (item.Placement.Docked && _detachedWindows.Remove(item.InstanceId, out var windowId))
            {
                Log.Warn($"Closing a leftover floating window of docked widget '{item.WidgetId}'.");
                try
                {
                    if (_widgetWindows.TryGetHost(windowId, out var host))
                        host.Closed -= OnHostClosed;   // silent close
                    _widgetWindows.Close(windowId);
                }
                catch (Exception ex) { Log.Error("Leftover window close failed.", ex); }
            }
        }
        SyncSidebarVisibility();
        _sidebar.ApplySettings();
        Log.Info("Switched to sidebar mode.");
    }

    /// <summary>Switches back to widget mode: detach every docked widget and remember the choice.</summary>
    public void SwitchToWidgets()
    {
        _settings.DisplayMode = "widgets";
        _settingsService.Save();
        // Reset in finally, so the sidebar reservation in ResolveAutoPlace cannot stay switched
        // off after an exception.
        _layingOutAll = true;
        try
        {
            foreach (var item in _current.Items.ToArray())
                if (item.Placement.Docked && !item.Placement.Hidden)
                    DetachInstance(item.InstanceId);
        }
        finally { _layingOutAll = false; }
        SyncSidebarVisibility();
        Log.Info("Switched to widgets mode.");
    }

    /// <summary>
    /// Re-docks a floating instance into the sidebar, bringing it back into the dock set so the
    /// configuration survives a restart. Returns false if the instance isn't a visible, detached widget.
    /// </summary>
    public bool DockInstance(Guid instanceId)
    {
        var item = FindItem(instanceId);
        var instance = FindInstance(instanceId);
        if (item is null || instance is null || item.Placement.Docked || item.Placement.Hidden)
        {
            return false;
        }

        // The map entry goes away before the close. That keeps the docked-means-no-window
        // invariant even if the close throws.
        if (_detachedWindows.Remove(instanceId, out var windowId))
        {
            // The docked set owns this instance now: unhook the host first so closing it doesn't
            // remove the instance.
            if (_widgetWindows.TryGetHost(windowId, out var host))
                host.Closed -= OnHostClosed;
            // A failed window close must not strand the instance: it's added to the sidebar regardless,
            // so leaving the floating window open too would duplicate the widget.
            try { _widgetWindows.Close(windowId); }
            catch (Exception ex)
            {
                Log.Error($"Closing the floating window of '{instance.EffectiveTitle}' failed.", ex);
                // If TryGetHost failed earlier, host is null here and nothing is hidden.
                if (host is Window window)
                {
                    // Hide can throw InvalidOperationException on a window that is already
                    // closing. That case is ignored here.
                    try { window.Hide(); }
                    catch (InvalidOperationException) { }
                }
            }
        }

        item.Placement.Docked = true;
        // Releases the view from its old window so AddItem can parent it.
        ViewParenting.Release(instance.View);
        _sidebar.AddItem(instance);
        Log.Info($"Docked widget '{instance.EffectiveTitle}' into the sidebar");
        ScheduleSave();
        SyncSidebarVisibility();
        return true;
    }

    /// <summary>Hides an instance from the screen without losing its config. Either dock-mode
    /// affects it; later <see cref="ShowInstance"/> brings it back in the same mode it left in.
    /// The instance's saved <see cref="WidgetPlacement.Docked"/> stays untouched so
    /// Show can decide whether to re-dock.</summary>
    public bool HideInstance(Guid instanceId)
    {
        var item = FindItem(instanceId);
        if (item is null || item.Placement.Hidden) { return false; }
        // Set before the teardown below, so SyncSidebarVisibility and the save both see the item
        // as hidden.
        item.Placement.Hidden = true;

        // A false result means no live instance exists. In that case only the flag changes and no
        // window is touched.
        if (_instances.Remove(instanceId, out var instance))
        {
            if (_detachedWindows.Remove(instanceId, out var windowId))
                _widgetWindows.Close(windowId);
            else
                _sidebar.RemoveItem(instanceId);
            // Disposed after the host or sidebar has let go of the view.
            instance.ViewModel.Dispose(); // detach view — host window is already torn down
        }
        Log.Info($"Hid widget '{item.WidgetId}'");
        ScheduleSave();
        SyncSidebarVisibility();
        return true;
    }

    /// <summary>Re-materializes a previously hidden instance — goes back into the layout
    /// exactly as it was before <see cref="HideInstance"/>.</summary>
    public bool ShowInstance(Guid instanceId)
    {
        var item = FindItem(instanceId);
        if (item is null || !item.Placement.Hidden) { return false; }
        // Cleared first because MaterializeItem only builds visible items. It is set back if the
        // widget id is unregistered.
        item.Placement.Hidden = false;
        if (MaterializeItem(item) is null)
        {
            item.Placement.Hidden = true; // unregistered widget id — nothing to bring back
            Log.Warn($"ShowInstance: widget '{item.WidgetId}' is not registered.");
            return false;
        }
        Log.Info($"Showed widget '{item.WidgetId}'");
        ScheduleSave();
        SyncSidebarVisibility();
        return true;
    }

    /// <summary>Gives every floating widget a fresh auto-placed position on the current work area.
    /// Returns how many moved.</summary>
    public int ResetFloatPositions()
    {
        // Only floating widgets live at X/Y; docked ones are left alone.
        var all = _current.Items.Where(i => !i.Placement.Docked && !i.Placement.Hidden).ToList();
        // Zero floating items means nothing is moved and nothing is saved.
        if (all.Count == 0) { return 0; }
        // Every item is flagged first. ResolveAutoPlace skips AutoPlace items when it collects
        // occupied spots and clears the flag as it places each one. So the first item sees none of
        // the batch, and each later item sees the ones placed before it.
        foreach (var item in all) { item.Placement.AutoPlace = true; }
        foreach (var item in all)
        {
            var view = FindInstance(item.InstanceId)?.View;
            // Items without a live view keep their stored size, because measuring needs a view.
            ResolveAutoPlace(item, view, measure: view is not null);
            // ResolveAutoPlace only uses the primary work area, so the index is set to 0 to match.
            item.Placement.MonitorIndex = 0;
            if (_detachedWindows.TryGetValue(item.InstanceId, out var windowId))
                _widgetWindows.MoveTo(windowId, item.Placement.X, item.Placement.Y);
        }
        Log.Info($"Reset positions of {all.Count} floating widget(s)");
        ScheduleSave();
        return all.Count;
    }

    /// <summary>
    /// Throws away the current layout's changes and puts it back to its shipped state — the same
    /// widgets, sizes and places it was released with. Only a preset can be reset: there is no
    /// shipped state to reach for a layout the user made. Returns false when there is nothing to
    /// reset to, so a caller can say so instead of silently doing nothing.
    /// </summary>
    public bool ResetToPreset()
    {
        if (!LayoutPresets.IsPreset(_current.Name))
        {
            return false;
        }

        // The name is looked up in Names to get the preset's exact casing, since _current.Name may
        // differ only in case.
        var fresh = LayoutPresets.Build(LayoutPresets.Names.First(n => n.Equals(_current.Name, StringComparison.OrdinalIgnoreCase)));
        // A pending debounced save of the old state must not land after the fresh preset is
        // written.
        _saveCts?.Cancel();
        _layouts.SaveActive(fresh);
        _current = _layouts.ActiveLayout;
        ApplyLayoutTheme();
        // Materialize tears the old windows down itself. EnsureDefaultWidgets is not run, so the
        // preset's own item set is what shows.
        Materialize();
        Log.Info($"Layout '{_current.Name}' reset to its preset.");
        return true;
    }

    /// <summary>Closes an instance and removes it from the layout — closing its window and
    /// stripping the layout entry so it won't be restored.</summary>
    public void RemoveInstance(Guid instanceId)
    {
        // A hidden item has no live instance: only its layout entry is taken out.
        if (!_instances.Remove(instanceId, out var instance))
        {
            if (_current.Items.RemoveAll(i => i.InstanceId == instanceId) > 0) ScheduleSave();
            return;
        }
        // Every item with this id is removed, in case duplicates exist.
        _current.Items.RemoveAll(i => i.InstanceId == instanceId);

        if (_detachedWindows.Remove(instanceId, out var windowId))
            _widgetWindows.Close(windowId);
        else
            _sidebar.RemoveItem(instanceId);
        // Removing the last visible docked widget hides the sidebar.
        SyncSidebarVisibility();

        instance.ViewModel.Dispose();
        Log.Info($"Removed widget '{instance.EffectiveTitle}' ({instance.WidgetId})");
        ScheduleSave();
    }

    /// <summary>Removes all instances.</summary>
    public void ClearAll()
    {
        // Iterates over a copy of the keys, because RemoveInstance removes from _instances.
        foreach (var id in _instances.Keys.ToArray())
            RemoveInstance(id);
    }

    /// <summary>
    /// Records a detached widget's position and which screen it's on from the live window, and schedules a
    /// save. <paramref name="screenNumber"/>, when given, is stored as the widget's monitor index. Only
    /// relevant for detached widgets — docked ones live in the sidebar.
    /// </summary>
    public void SetDetachedPosition(Guid instanceId, double x, double y, int? screenNumber = null)
    {
        var item = FindItem(instanceId);
        if (item is null) { return; }
        item.Placement.X = x;
        item.Placement.Y = y;
        // The user placed it: keep that spot instead of re-stacking it on the next launch. This is
        // what makes an edited desktop survive a restart.
        item.Placement.AutoPlace = false;
        if (screenNumber is not null)
            item.Placement.MonitorIndex = screenNumber.Value;
        ScheduleSave();
        // A moved widget can change which slots are free, so spacing runs again.
        QueueWidgetSpacing();
    }

    /// <summary>Updates the logical size remembered for a detached widget.</summary>
    public void SetDetachedSize(Guid instanceId, double width, double height)
    {
        var item = FindItem(instanceId);
        if (item is null) { return; }
        // The live window is scaled by its desktop scale; store the unscaled size so a no-op size
        // save cannot shrink a live widget.
        if (_detachedWindows.TryGetValue(instanceId, out var windowId) &&
            _widgetWindows.TryGetHost(windowId, out var host) &&
            host is WidgetWindow window)
        {
            // The size is converted back to unscaled units. At DesktopScale 0.8, a 256-wide window
            // is stored as 320.
            width /= window.DesktopScale;
            height /= window.DesktopScale;
        }
        // Changes under 0.1 DIP are treated as equal. Rounding noise then causes neither a save
        // nor a spacing pass.
        if (Math.Abs(item.Placement.Width - width) < 0.1 &&
            Math.Abs(item.Placement.Height - height) < 0.1)
        {
            return;
        }
        item.Placement.Width = width;
        item.Placement.Height = height;
        // Only a size change the user caused marks a dropped widget. Changes made during a spacing
        // pass are excluded.
        if (item.Placement.ManuallyPositioned && !_adjustingSpacing) { _droppedWidgets.Add(instanceId); }
        ScheduleSave();
        // A window in the startup batch reported its real size, so the batch is arranged again
        // with it.
        if (!_tearingDown && !_adjustingSpacing && _initialArrangement.Contains(instanceId) && !_arrangingInitial)
            ArrangeInitialWindows();   // startup sizes passed their cap/floor — arrange once more with the real ones
        QueueWidgetSpacing();
    }

    /// <summary>Queues a spacing pass over the floating widgets.
    /// <paramref name="compact"/> turns the request into a pull-together pass that also forgets who
    /// was dropped where — needed after a task removal or a big widget change, where keeping the
    /// old drop positions leaves gaps nothing is allowed to fill.</summary>
    public void RefreshWidgetSpacing(bool compact = false)
    {
        if (compact)
        {
            // Both are consumed by the next queued pass, which does the clearing and the
            // compaction.
            _forceCompactSpacing = true;
            _droppedWidgets.Clear();
        }
        QueueWidgetSpacing();
    }

    /// <summary>Let a widget rest where the user dropped it instead of flowing back to its column.</summary>
    public void KeepManualPosition(Guid id)
    {
        var item = FindItem(id);
        if (item is null) { return; }
        item.Placement.ManuallyPositioned = true;
        _droppedWidgets.Add(id);
        ScheduleSave();
        QueueWidgetSpacing();
    }

    /// <summary>
    /// Returns the part of a floating work area that is not occupied by the docked sidebar, so floating
    /// widgets are neither clamped behind it nor pushed below it merely by spacing. If too little room
    /// is left, the whole work area is returned.
    /// </summary>
    private Rect FloatingWorkArea(Rect work)
    {
        // A hidden sidebar, or one not laid out yet, reserves nothing.
        if (!_sidebar.IsVisible || _sidebar.ActualWidth <= 0)
            return work;
        var sidebar = new Rect(_sidebar.Left, _sidebar.Top, _sidebar.ActualWidth, _sidebar.ActualHeight);
        if (!work.IntersectsWith(sidebar)) return work;

        // Floating widgets keep a 20 DIP gap from the sidebar's edge.
        const double sidebarGap = 20;
        var left = work.Left;
        var right = work.Right;
        // Reserve the side the sidebar actually occupies: where its midpoint lies relative to this
        // desktop's midpoint.
        var sidebarOnRight = sidebar.Left + sidebar.Width / 2 > work.Left + work.Width / 2;
        if (sidebarOnRight) { right = Math.Min(right, sidebar.Left - sidebarGap); }
        else { left = Math.Max(left, sidebar.Right + sidebarGap); }
        // If 64 DIP or less is left, the full work area is used, so there is always a usable strip
        // to place widgets in.
        if (right - left <= 64) return work;
        return new Rect(left, work.Top, right - left, work.Height);
    }

    private void QueueWidgetSpacing()
    {
        // Requests made while a pass is queued or running are folded into that pass.
        if (_tearingDown || _adjustingSpacing || _spacingQueued) { return; }
        _spacingQueued = true;
        // ContextIdle runs after input and rendering, so window sizes and positions are settled
        // when the pass reads them.
        _sidebar.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
        {
            // Cleared first, so a request made during this pass or after an early return can queue
            // a new one.
            _spacingQueued = false;
            if (_tearingDown) { return; }
            if (_detachedWindows.Values.Any(id => _widgetWindows.TryGetHost(id, out var h) && h is WidgetWindow w && w.IsInteracting))
            {
                // The pass is dropped, not retried. The next position or size commit queues a new
                // one.
                return; // A user drag/resize owns those moves until it is committed; do not overlap them and immediately resettle.
            }
            // Suppresses re-entry. The MoveForSpacing and SetDesktopScale calls below raise size
            // and position callbacks that would otherwise queue passes and mark drops.
            _adjustingSpacing = true;
            var forceCompact = _forceCompactSpacing;
            _forceCompactSpacing = false;
            if (forceCompact) { _droppedWidgets.Clear(); }
            try
            {
                // Solve each floating monitor independently. A two-monitor layout now has one
                // deterministic first-fit solution per device, while drops are honored atomically
                // within that solution.
                var windows = _detachedWindows
                    .Where(pair => FindItem(pair.Key) is { Placement: { } p } && !p.Hidden)
                    .Select(pair => _widgetWindows.TryGetHost(pair.Value, out var host) ? host as WidgetWindow : null)
                    .OfType<WidgetWindow>()
                    .Where(w => w.IsLoaded && w.IsVisible && !w.IsInteracting)
                    .OrderBy(w => w.Top)
                    .ThenBy(w => w.Left)
                    .ToArray();

                // A pass with drops fits only the dropped windows around the others and returns.
                // The others are not reflowed until a later pass with no drops.
                if (_droppedWidgets.Count > 0)
                {
                    foreach (var moving in windows.Where(w => _droppedWidgets.Contains(w.InstanceId) && !w.FluidPlacement))
                    {
                        var work = FloatingWorkArea(moving.PlacementMonitor?.WorkAreaDip ?? MonitorGeometry.PrimaryWorkAreaDip());
                        // Obstacles come only from windows on the same monitor device as the
                        // dropped one.
                        var priorCardBounds = windows
                            .Where(w => !ReferenceEquals(w, moving) && !w.FluidPlacement && w.PlacementMonitor?.DeviceId == moving.PlacementMonitor?.DeviceId)
                            .Select(w => w.VisibleCardBounds)
                            .ToArray();
                        var (origin, fittedScale) = FloatingPlacement.FitDropped(work,
                            new Size(moving.ActualWidth, moving.ActualHeight),
                            new Point(moving.Left, moving.Top), priorCardBounds,
                            new Thickness(_settings.WidgetPaddingLeft, _settings.WidgetPaddingTop,
                                _settings.WidgetPaddingRight, _settings.WidgetPaddingBottom), moving.DesktopScale);
                        // An empty origin means no fit was found. The window goes back to where
                        // the drag began, if that is known.
                        if (origin.IsEmpty)
                        {
                            // No origin fits inside the work area even at the smallest scale — put the
                            // window back where the drop left it.
                            if (moving.DragOrigin is { } drop)
                                moving.MoveForSpacing(drop.X, drop.Y);
                        }
                        else
                        {
                            // The scale is multiplied into the current one. At 0.9 with a fitted
                            // factor of 0.8, the new scale is 0.72.
                            moving.SetDesktopScale(moving.DesktopScale * fittedScale);
                            moving.MoveForSpacing(origin.Left, origin.Top);
                        }
                    }
                    // Drops are consumed once. Later passes treat these widgets as ordinary ones.
                    _droppedWidgets.Clear();
                    return;
                }

                // Monitors are solved separately by device id. Windows with no monitor fall into
                // one shared null group.
                foreach (var monitorWindows in windows.GroupBy(w => w.PlacementMonitor?.DeviceId))
                {
                    var floating = monitorWindows.Where(w => !w.FluidPlacement).ToArray();
                    if (floating.Length == 0) { continue; }
                    var work = FloatingWorkArea(floating[0].PlacementMonitor?.WorkAreaDip ?? MonitorGeometry.PrimaryWorkAreaDip());
                    // Three rounds let each round start from the positions and scale the previous
                    // one set.
                    for (var iteration = 0; iteration < 3; iteration++)
                    {
                        // Sizes are divided by the current scale, so FitWithin works in unscaled
                        // units and returns one scale for the whole group.
                        var sizes = floating.Select(w => new Size(w.ActualWidth / w.DesktopScale, w.ActualHeight / w.DesktopScale)).ToArray();
                        var origins = floating.Select(w => new Point(w.Left, w.Top)).ToArray();
                        var (placed, scale) = FloatingPlacement.FitWithin(
                            work,
                            sizes,
                            origins,
                            new Thickness(_settings.WidgetPaddingLeft, _settings.WidgetPaddingTop,
                                _settings.WidgetPaddingRight, _settings.WidgetPaddingBottom),
                            forceCompact ? null : floating.Select(w => FindItem(w.InstanceId)?.Placement.ManuallyPositioned ?? false).ToArray());
                        for (var index = 0; index < floating.Length; index++)
                        {
                            floating[index].SetDesktopScale(scale);
                            floating[index].MoveForSpacing(placed[index].Left, placed[index].Top);
                        }
                    }
                }
            }
            finally { _adjustingSpacing = false; }
        }));
    }

    /// <summary>Shows or hides every detached widget's card background and border. A presentation
    /// setting, not layout state — hiding the frame must not change positions or mark the layout dirty.</summary>
    public void SetCardFrame(bool show)
    {
        _settings.ShowCardFrame = show;
        _settingsService.Save();
        foreach (var host in Application.Current.Windows.OfType<WidgetWindow>())
            host.RefreshCardAppearance();
        _sidebar.ApplySettings();
    }

    public bool ShowCardFrame => _settings.ShowCardFrame;

    /// <summary>Sets the per-widget theme (dark/light) for a detached widget window. An empty value
    /// clears the override.</summary>
    public void SetDetachedTheme(Guid instanceId, string theme)
    {
        var item = FindItem(instanceId);
        if (item is null) { return; }
        // The theme is stored trimmed and in lower case. A blank value stores null, which means no
        // override.
        item.Placement.Theme = string.IsNullOrWhiteSpace(theme) ? null : theme.Trim().ToLowerInvariant();
        ScheduleSave();
    }

    /// <summary>Per-widget window behavior. Null arguments leave the setting untouched.</summary>
    public void SetDetachedFlags(Guid instanceId, bool? alwaysOnTop = null, bool? clickThrough = null,
        double? opacity = null, string? layer = null)
    {
        var item = FindItem(instanceId);
        if (item is null) { return; }
        var p = item.Placement;
        if (alwaysOnTop is not null)
        {
            p.AlwaysOnTop = alwaysOnTop.Value;
            // AlwaysOnTop and Layer are kept in step: true means "top", false means "normal".
            p.Layer = alwaysOnTop.Value ? "top" : "normal";
        }
        // When layer is given it is applied after alwaysOnTop, so it wins if both are passed.
        // AlwaysOnTop is true only for "top".
        if (layer is not null) { p.Layer = layer; p.AlwaysOnTop = layer == "top"; }
        if (clickThrough is not null) { p.ClickThrough = clickThrough.Value; }
        // Opacity is clamped to 0–1. For example, 1.4 is stored as 1.
        if (opacity is not null) { p.Opacity = Math.Clamp(opacity.Value, 0, 1); }
        ScheduleSave();
    }

    /// <summary>Opens the shared settings editor window for an instance; persists settings changes.</summary>
    public void OpenSettings(Guid instanceId)
    {
        var instance = FindInstance(instanceId);
        if (instance is null) { return; }
        // The per-widget window controls act on a LIVE overlay window — there is nothing to act
        // on for a docked widget (it lives in the sidebar), so detached only.
        WidgetAppearance? appearance = null;
        var item = FindItem(instanceId);
        // Appearance controls are offered only when a live floating window exists to apply them
        // to. Otherwise the editor gets null.
        if (item is not null && !item.Placement.Docked &&
            _detachedWindows.TryGetValue(instanceId, out var windowId))
        {
            var p = item.Placement;
            appearance = new WidgetAppearance
            {
                Opacity = p.Opacity,
                Layer = p.Layer ?? (p.AlwaysOnTop ? "top" : "normal"),
                ClickThrough = p.ClickThrough,
                Theme = p.Theme ?? string.Empty,
                ApplyTheme = value => _widgetWindows.SetTheme(windowId, value),
                ApplyOpacity = value => _widgetWindows.SetOpacity(windowId, value),
                ApplyLayer = value => _widgetWindows.SetLayer(windowId, value),
                ApplyClickThrough = value => _widgetWindows.SetClickThrough(windowId, value)
            };
        }

        var window = new SettingsEditorWindow(instance, appearance);
        // Topmost keeps the editor above floating widgets that may be always-on-top. It is owned
        // by the sidebar only when the sidebar is visible.
        window.Topmost = true;
        if (_sidebar.IsVisible) { window.Owner = _sidebar; }
        window.Saved += () =>
        {
            instance.ViewModel.NotifySettingsChanged();
            Log.Info($"Settings edited for '{instance.EffectiveTitle}'");
        };
        // Modal: this call returns only after the editor closes.
        window.ShowDialog();
    }

    // ================= persistence plumbing =================

    private void PersistSettings(WidgetInstance instance)
    {
        var item = FindItem(instance.Id);
        if (item is null) { return; }
        try { item.SettingsJson = instance.Widget.SerializeSettings(instance.Settings); }
        catch (Exception ex) { Log.Warn($"PersistSettings failed for '{instance.EffectiveTitle}'. {ex.Message}"); }
        ScheduleSave();
        // A settings change can resize the widget, so it is treated as an explicit drop for the
        // next spacing pass.
        _droppedWidgets.Add(instance.Id); // saves are caller-visible explicit changes
        QueueWidgetSpacing();
    }

    private void ScheduleSave()
    {
        // After Dispose has started, the final write must stay the last one.
        if (_tearingDown) { return; } // teardown writes the layout directly; a queued save firing now would be a reset
        _saveCts?.Cancel();
        var cts = new CancellationTokenSource();
        _saveCts = cts;
        // Clone here on the UI thread and pass the snapshot: the layout is saved off the UI thread,
        // and serializing the live list while the UI enumerates it would fail.
        var snapshot = _current.Clone();
        _ = SaveAfterDelay(snapshot, cts);
    }

    /// <summary>
    /// Writes a debounced save that is still pending right away, before the active layout changes;
    /// firing after the switch, its old snapshot would overwrite and reactivate the previous layout.
    /// </summary>
    private void SavePendingNow()
    {
        if (_saveCts is not { IsCancellationRequested: false } pending) { return; }
        pending.Cancel();
        _layouts.SaveActive(_current.Clone());
    }

    private async Task SaveAfterDelay(Layout snapshot, CancellationTokenSource cts)
    {
        try
        {
            // Debounce: each new change cancels the previous wait. Three edits within 500 ms
            // produce a single write, of the last snapshot.
            await Task.Delay(500, cts.Token);
            // A write failure is logged and swallowed, so the fire-and-forget task never faults.
            try { _layouts.SaveActive(snapshot); }
            catch (Exception ex) { Log.Error("Failed to save active layout", ex); }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Pulls the current size and monitor state from every detached window back into the layout
    /// and writes them to disk. Called on shutdown so a window the user has resized since the last move
    /// finish doesn't end up with stale dimensions.</summary>
    public void FlushState()
    {
        foreach (var windowId in _detachedWindows.Values.ToArray())
            if (_widgetWindows.TryGetHost(windowId, out var host) && host is WidgetWindow window)
                window.CapturePlacement();
        // Cancelled so a debounced save of an older snapshot cannot overwrite this direct write.
        _saveCts?.Cancel();
        _layouts.SaveActive(_current.Clone());
    }

    /// <summary>Writes the final layout to disk and tears down all widget windows.</summary>
    public void Dispose()
    {
        // Idempotent: a second call returns at once.
        if (_tearingDown) { return; }  // two Closed handlers can both route here
        _tearingDown = true;           // detach the host lifecycle before anything is closed
        // Same "capture sizes from the host" path that FlushState takes, so the last resize is written.
        foreach (var windowId in _detachedWindows.Values.ToArray())
            if (_widgetWindows.TryGetHost(windowId, out var host) && host is WidgetWindow window)
                window.CapturePlacement();
        // Cancelled and cleared before the final write.
        _saveCts?.Cancel(); // a pending debounced save must not write AFTER the final write below
        _saveCts = null;
        try { _layouts.SaveActive(_current.Clone()); }
        catch (Exception ex) { Log.Error("Failed to persist layout at shutdown", ex); }
        // Runs after the final write. Closes raised by this teardown are ignored because
        // _tearingDown is set.
        ClearRuntime();
        _saveCts?.Cancel(); // belt & braces: anything ClearRuntime's Close() chain scheduled dies too
    }

    // ================= helpers =================

    /// <summary>
    /// Sizes a freshly added detached widget, then gives it a free spot on the primary work area:
    /// the first slot, scanning columns from the right and rows from the top, that no already-placed
    /// widget occupies. Widgets already placed are never moved.
    /// When <paramref name="measure"/> is false (an existing widget coming back from hidden/docked),
    /// the size is kept as-is.
    /// </summary>
    private void ResolveAutoPlace(LayoutItem item, FrameworkElement? view, bool measure)
    {
        var p = item.Placement;
        if (measure)
        {
            // Widths outside 220–1200 are reset to 320 before measuring.
            if (p.Width < 220 || p.Width > 1200) { p.Width = 320; }
            double desiredHeight = 0;
            try
            {
                if (view is not null)
                {
                    // Measured 20 DIP narrower than the window, and the same 20 is added back to
                    // the height below.
                    view.Measure(new Size(p.Width - 20, double.PositiveInfinity));
                    desiredHeight = view.DesiredSize.Height;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"ResolveAutoPlace: measure failed — using default height. {ex.Message}");
            }
            // Example: a desired height of 183.2 gives 204. A result of 40 or less, or a failed
            // measure, gives 200.
            p.Height = desiredHeight > 40 ? Math.Ceiling(desiredHeight) + 20 : 200;
        }
        // These clamps match the ones used for occupied rects below, so the widget and its
        // obstacles are compared on the same terms.
        var width = Math.Clamp(p.Width, 200, 1200);
        var height = Math.Clamp(p.Height, 120, 1200);

        var work = MonitorGeometry.PrimaryWorkAreaDip();

        // Spots already claimed by other floating widgets. Full rect (not the core band) —
        // a widget that would overlap another one's body counts as occupied.
        var occupied = new List<Rect>();
        foreach (var other in _current.Items)
        {
            // Other auto-placed items are ignored because their coordinates are not resolved yet.
            if (ReferenceEquals(other, item) || other.Placement.Docked || other.Placement.Hidden || other.Placement.AutoPlace) { continue; }
            occupied.Add(new Rect(other.Placement.X, other.Placement.Y,
                Math.Clamp(other.Placement.Width, 200, 1200),
                Math.Clamp(other.Placement.Height, 120, 1200)));
        }

        const double edgeMargin = 16;
        const double slotGap = 12;
        var maxX = work.Right - edgeMargin;
        var minX = work.Left + edgeMargin;

        // Don't place a freshly-added widget underneath the docked sidebar — that made it land
        // half-hidden behind it. Restrict the first-fit scan to the part of the canvas that ISN'T
        // on the sidebar's side.
        if (!_layingOutAll && MonitorGeometry.IsMainScreen(_settings.SidebarScreenId))
        {
            const double sidebarMargin = 16;
            var anyDocked = _current.Items.Any(i => i.Placement.Docked && !i.Placement.Hidden);
            if (anyDocked)
            {
                // Reserved width is the sidebar width clamped to 240–560, plus 16. A 300 DIP
                // sidebar reserves 316.
                var reserved = Math.Clamp(_settings.SidebarWidth, 240, 560) + sidebarMargin;
                if (_settings.SidebarEdge.Equals("left", StringComparison.OrdinalIgnoreCase)) minX = work.Left + reserved;
                else maxX = work.Right - reserved;
            }
        }

        // The default is the top of the rightmost column. It is replaced by a found slot or by the
        // rescue spot.
        var placedX = Math.Max(work.Left, maxX - width); // first slot: top of the rightmost column
        var rowY = work.Top + edgeMargin;
        var placedY = rowY;
        var foundSlot = false;
        // Columns are scanned right to left, one widget width plus 12 apart. The 0.5 tolerance
        // keeps a column sitting exactly on minX.
        for (var slotX = maxX - width; slotX >= minX - 0.5 && !foundSlot; slotX -= width + slotGap)
        {
            for (var slotY = rowY; slotY + height <= work.Bottom - edgeMargin + 0.5; )
            {
                var candidate = new Rect(slotX, slotY, width, height);
                // Shrunk by 1 so that rects merely touching at an edge do not count as a
                // collision.
                candidate.Inflate(-1, -1);
                Rect? blocker = null;
                foreach (var rect in occupied)
                {
                    if (rect.IntersectsWith(candidate)) { blocker = rect; break; }
                }
                if (blocker is null)
                {
                    placedX = slotX;
                    placedY = slotY;
                    foundSlot = true;
                    break;
                }
                // Jumps to 12 DIP below the first blocker found, instead of stepping pixel by
                // pixel.
                slotY = blocker.Value.Bottom + slotGap; // jump below the blocker instead of stepping blindly
            }
        }
        if (!foundSlot)
        {
            // Crowded canvas — rescue spot just in front of the occupied ones, never beyond the visible area.
            var rescueX = Math.Max(work.Left, Math.Min(work.Left + edgeMargin + occupied.Count * 28, work.Right - width - edgeMargin));
            var rescueY = Math.Max(work.Top, Math.Min(work.Top + edgeMargin + occupied.Count * 28, work.Bottom - height - edgeMargin));
            placedX = rescueX;
            placedY = rescueY;
        }

        // Rounded to whole DIPs.
        p.X = Math.Round(placedX);
        p.Y = Math.Round(placedY);
        p.Width = width;
        p.Height = height;
        // Every widget is placed from the primary monitor's work area, so it lives on monitor 0.
        p.MonitorIndex = 0;
        // Mark as resolved, so a later save does not persist AutoPlace=true and the next session
        // does not place it again.
        p.AutoPlace = false;
    }

    private void HostFloatingOrDock(WidgetInstance instance, LayoutItem item)
    {
        try
        {
            HostDetached(instance, item.Placement);
        }
        catch (Exception ex)
        {
            // Creating the overlay window failed (e.g. native stack unavailable). Don't undo a whole
            // replace-mode materialize for one widget — fall back to the sidebar so the rest still show.
            Log.Error($"Could not create the floating window for '{instance.EffectiveTitle}' — docking it instead.", ex);
            // The fallback is stored in the item, so the widget also loads docked next session.
            item.Placement.Docked = true;
            ViewParenting.Release(instance.View);
            _sidebar.AddItem(instance);
        }
    }

    // ================= Per-window widget API =================

    private void HostDetached(WidgetInstance instance, WidgetPlacement placement)
    {
        var spec = new WidgetPlacementSpec
        {
            X = placement.X,
            Y = placement.Y,
            Width = Math.Max(placement.Width, 120),
            Height = Math.Max(placement.Height, 90),
            Opacity = placement.Opacity,
            Theme = placement.Theme,
            AlwaysOnTop = placement.AlwaysOnTop,
            Layer = placement.Layer,
            ClickThrough = placement.ClickThrough,
            SnapToGrid = placement.SnapToGrid,
            MonitorIndex = placement.MonitorIndex,
            MonitorDeviceId = placement.MonitorDeviceId,
            MonitorOffsetX = placement.MonitorOffsetX,
            MonitorOffsetY = placement.MonitorOffsetY,
            HeightLimit = placement.HeightLimit
        };
        var windowId = _widgetWindows.CreateWindow(instance, spec);
        // The id is recorded before Closed is hooked, so a close always finds the entry.
        _detachedWindows[instance.Id] = windowId;
        if (_widgetWindows.TryGetHost(windowId, out var host))
        {
            // A user closing the window removes the widget. Internal closes unhook this handler
            // first.
            host.Closed += OnHostClosed;
        }
    }

    private void OnHostClosed(object? sender, EventArgs e)
    {
        // Windows closed by our own teardown must not remove items from the layout that was just
        // written.
        if (_tearingDown) { return; } // our own teardown closing the windows — the layout is saved anyway
        if (sender is not IWidgetHost host) { return; }
        // RemoveInstance does the cleanup; a closed window whose instance was already removed or
        // hidden leaves the layout as it is.
        if (_instances.ContainsKey(host.InstanceId)) RemoveInstance(host.InstanceId);
    }

    private WidgetInstance? FindInstance(Guid instanceId) =>
        _instances.TryGetValue(instanceId, out var i) ? i : null;

    private LayoutItem? FindItem(Guid instanceId) =>
        _current.Items.FirstOrDefault(i => i.InstanceId == instanceId);

    /// <summary>Stops any pending first-fit arrangement from being rerun against a batch that's still
    /// building up — used where the caller means "every widget I add right after this should stay where
    /// I put it" and the auto-arranger would otherwise keep stealing their positions.</summary>
    public void BeginManualPlacement() => _initialArrangement.Clear();

    /// <summary>
    /// Whether a widget instance is at large size (1.35x scale) — drives the
    /// tray submenu's radio check-mark.
    /// </summary>
    public bool IsLargeWidget(Guid id) => FindItem(id)?.Placement.LargeSize == true;

    /// <summary>
    /// Builds the "Size" submenu for a widget instance's tray entry: an explicit pair of choices
    /// with a radio-style check, rather than a single toggle.
    /// </summary>
    public MenuItem BuildSizeMenu(Guid id)
    {
        var sizeSub = new MenuItem { Header = "Size" };
        foreach (var large in new[] { false, true })
        {
            var option = new MenuItem { Header = large ? "Large" : "Regular", IsCheckable = true };
            option.Click += (_, _) => SetWidgetLarge(id, large);
            // Read the state on every open rather than once at build time, so the check always
            // reflects the current size.
            sizeSub.SubmenuOpened += (_, _) => option.IsChecked = IsLargeWidget(id) == large;
            sizeSub.Items.Add(option);
        }
        return sizeSub;
    }

    /// <summary>Sets a widget to an explicit size rather than toggling it. No-op if already at the
    /// requested size.</summary>
    public void SetWidgetLarge(Guid id, bool large)
    {
        var item = FindItem(id);
        var instance = FindInstance(id);
        if (item is null || instance is null || item.Placement.LargeSize == large) { return; }
        BeginManualPlacement();
        item.Placement.LargeSize = large;
        instance.View.LayoutTransform = new ScaleTransform(large ? 1.35 : 1, large ? 1.35 : 1);
        if (_detachedWindows.TryGetValue(id, out var windowId) && _widgetWindows.TryGetHost(windowId, out var host)
            && host is WidgetWindow window)
        {
            // Scale the window's width with the content, then let the window fit its content size.
            window.Width *= large ? 1.35 : 1 / 1.35;
            window.ApplyContentSizing(large);
            // Records the new size and position in the layout.
            window.CapturePlacement();
        }
        _sidebar.RefreshWidgetSizes();
        ScheduleSave();
    }

    /// <summary>
    /// Records which monitor a detached widget sits relative to (its id + offset from that
    /// monitor's top-left), so re-centering works later even after the monitor has been
    /// unplugged and the widget has been auto-moved to the primary work area.
    /// </summary>
    public void SetDetachedAnchor(Guid id, string monitorId, double offsetX, double offsetY)
    {
        var item = FindItem(id);
        if (item is null) { return; }
        item.Placement.MonitorDeviceId = monitorId;
        item.Placement.MonitorOffsetX = offsetX;
        item.Placement.MonitorOffsetY = offsetY;
        ScheduleSave();
    }

    /// <summary>
    /// Initial detached-widget placement (see <see cref="Materialize"/>): the batch of auto-placed
    /// widgets is arranged together on the primary work area, three passes so real window heights
    /// settle in. The results are saved; the user can still drag any of them apart afterwards.
    /// </summary>
    private void ArrangeInitialWindows()
    {
        // A call made while arranging is dropped, not queued.
        if (_arrangingInitial) { return; }
        _arrangingInitial = true;
        try
        {
            var batch = _current.Items
                .Where(i => _initialArrangement.Contains(i.InstanceId) && !i.Placement.Docked && !i.Placement.Hidden)
                .ToArray();
            // Three passes: each one reads the real heights of windows that exist by then, then
            // arranges again.
            for (int pass = 0; pass < 3; pass++) // settle the found sizes, then re-arrange with the real widths
            {
                // Use the real rendered height of windows that already exist instead of the estimate.
                foreach (var item in batch)
                    if (_detachedWindows.TryGetValue(item.InstanceId, out var windowId)
                        && _widgetWindows.TryGetHost(windowId, out var host)
                        && host is WidgetWindow window && window.ActualHeight > 0)
                    {
                        // A window that has not rendered yet reports a height of 0, so its item
                        // keeps its estimate.
                        item.Placement.Height = window.ActualHeight;
                    }
                var results = FloatingPlacement.ArrangeInitial(MonitorGeometry.PrimaryWorkAreaDip(),
                    batch.Select(i => new Size(i.Placement.Width, i.Placement.Height)).ToArray());
                for (int i = 0; i < batch.Length; i++)
                {
                    var p = batch[i].Placement;
                    p.X = results[i].Rect.X;
                    p.Y = results[i].Rect.Y;
                    p.Width = results[i].Rect.Width;
                    p.Height = results[i].Rect.Height;
                    // The arrangement's scale (0: no uniform scale) is stored as the height limit.
                    p.HeightLimit = results[i].Scale;
                    // Windows that do not exist yet are skipped. They are created later at the
                    // stored X and Y.
                    if (_detachedWindows.TryGetValue(batch[i].InstanceId, out var wid)) _widgetWindows.MoveTo(wid, p.X, p.Y);
                }
            }
            if (batch.Length > 0) ScheduleSave();
        }
        finally { _arrangingInitial = false; }
    }

    private void ClearRuntime()
    {
        // Old drop records must not carry over to the next layout's instances.
        _droppedWidgets.Clear();
        // Unhook the host.Closed handlers BEFORE Close(), so removing the bookkeeping entry isn't
        // mistaken for a user closing the window.
        foreach (var windowId in _detachedWindows.Values.ToArray())
            if (_widgetWindows.TryGetHost(windowId, out var host)) host.Closed -= OnHostClosed;
        // Closed in a second loop, after every handler is off. None of these closes can then reach
        // RemoveInstance.
        foreach (var windowId in _detachedWindows.Values.ToArray())
            _widgetWindows.Close(windowId);
        _detachedWindows.Clear();
        _sidebar.ClearAll();
        // Views are disposed only after their windows and the sidebar have released them.
        foreach (var instance in _instances.Values)
            instance.ViewModel.Dispose();
        _instances.Clear();
    }
}
