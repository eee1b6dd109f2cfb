using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using FenveVex.Core.Diagnostics;
using FenveVex.SDK.Session;
using FenveVex.SDK.Widgets;
using FenveVex.Theming;
using FenveVex.Theming.Native;

namespace FenveVex.App;

/// <summary>
/// The widget-board sidebar: a fixed-width panel docked to a screen edge,
/// hosting every enabled widget as a collapsible card. It supports pinning,
/// auto-hide (slides off when the cursor leaves), and a user-chosen window
/// layer.
/// </summary>
public sealed partial class SidebarWindow : Window
{
    /// <summary>
    /// Maps each widget instance id to its card and instance, so removal can detach the view and
    /// drop the card without searching the panel.
    /// </summary>
    private readonly Dictionary<Guid, (Border Card, WidgetInstance Instance)> _slots = new();
    // Width of the panel when fully expanded (scaled to the saved width setting).
    private double _expandedWidth;
    // The current layer policy.
    private WindowLayer _layer;
    private readonly AppSettings _settings;
    private readonly ISessionContext _session;
    private readonly IThemeService _theme;
    private readonly DispatcherTimer _autoHideTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private bool _pinned;
    private bool _expanded = true;
    private DateTime _lastCursorInside = DateTime.UtcNow;
    private bool _allowClose;
    private LayoutController? _controller;
    private Action<ContextMenu>? _appMenuBuilder;
    /// <summary>
    /// Width in DIP of the slim strip left on screen while collapsed; it stays inside the auto-hide
    /// hot zone so the cursor can bring the panel back.
    /// </summary>
    private const double CollapsedWidth = 8;
    // True when the sidebar background is off (transparent mode). Backdrop effects are
    // then skipped.
    private readonly bool _transparent;
    // Re-themes the sidebar (and its widgets) when the background behind it changes.
    private AdaptiveContrast? _contrast;

    public SidebarWindow(AppSettings settings, ISessionContext session, IThemeService theme)
    {
        InitializeComponent();
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));

        _pinned = settings.SidebarPinned;
        // Saved width is clamped to 240..560 DIP; a saved 900 gives 560, a saved 100 gives 240.
        _expandedWidth = Math.Clamp(settings.SidebarWidth, 240, 560);
        Width = _expandedWidth;
        // Grab focus only when interacted with, so the sticky panel won't steal
        // the active window from apps on top.
        ShowActivated = false;

        _layer = WindowLayerHelper.Parse(settings.SidebarLayer, WindowLayer.Normal);
        // Initial Topmost is a startup hint; the helper then enforces the real layer.
        Topmost = _layer == WindowLayer.AlwaysOnTop;
        _transparent = !settings.SidebarBackground;
        if (_transparent)
        {
            // Transparent background: a near-invisible hit fill keeps the window
            // and its widgets clickable.
            AllowsTransparency = true;
            // Alpha 1 rather than fully transparent, because fully transparent pixels in a layered
            // window do not receive mouse input.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        }
        // Runs before the window is shown so header and card look are right on first paint.
        ApplyLook();
        SourceInitialized += (_, _) => ApplyChrome();
        // The getter reads the field each time, so later changes to _layer from ApplySettings are
        // seen by the helper.
        WindowLayerHelper.Attach(this, () => _layer);
        // Both hooks are needed: ActualWidth is only valid once loaded, and every width change
        // (including each animation frame) must keep the right edge anchored.
        Loaded += (_, _) => SnapToEdge();
        SizeChanged += (_, _) => SnapToEdge();
        Closed += OnWindowClosed;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        HoverWheelScroll.Attach(this, Scroller);
        _contrast = AdaptiveContrast.Attach(this);
        var appMenu = new ContextMenu();
        // The menu is rebuilt on each open, so text picks up the current language without
        // recreating the window.
        appMenu.Opened += (_, _) =>
        {
            appMenu.Items.Clear();
            _appMenuBuilder?.Invoke(appMenu);
        };
        ContextMenu = appMenu;
        _theme.ThemeChanged += OnThemeChanged;
        _autoHideTimer.Tick += (_, _) => PollAutoHide();
        // Pinned sidebars (and disabled auto-hide) need no cursor polling —
        // the timer only runs while auto-hiding.
        if (settings.SidebarAutoHide && !_pinned)
            _autoHideTimer.Start();
    }

    /// <summary>True when the sidebar is pinned open.</summary>
    public bool IsPinned => _pinned;

    /// <summary>Allows the window to finally close (called on app shutdown).</summary>
    public void AllowClose() => _allowClose = true;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing only hides the window until AllowClose has been called, so the user's close
        // button never destroys the sidebar; events stay wired until the real close.
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    // ---------- wiring from LayoutController ----------

    /// <summary>Wires the layout controller so widget cards can resize/remove themselves.</summary>
    public void AttachController(LayoutController controller)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
    }

    /// <summary>Supplies the app context menu rebuilt whenever it opens (for localization).</summary>
    public void SetAppMenuBuilder(Action<ContextMenu> build)
    {
        _appMenuBuilder = build ?? throw new ArgumentNullException(nameof(build));
    }

    /// <summary>Adds a widget's view as a collapsible card in the panel.</summary>
    public void AddItem(WidgetInstance instance)
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Background = Brushes.Transparent,
            ContextMenu = BuildCardMenu(instance)
        };
        // A view can have only one logical parent in WPF, so it is released from any previous host
        // (such as a detached window) before being placed in the card.
        ViewParenting.Release(instance.View);
        card.Child = instance.View;
        HostPanel.Children.Add(card);
        // Indexer assignment: re-adding the same id replaces the map entry, but the earlier card
        // stays in the panel.
        _slots[instance.Id] = (card, instance);
        RefreshWidgetSizes();
        // Activated only after the view is hosted and sized.
        instance.ViewModel.Activate(_session);
    }

    /// <summary>Recomputes the expanded width from the saved setting and any
    /// large widget, and re-snaps to the edge.</summary>
    public void RefreshWidgetSizes()
    {
        bool anyLarge = _slots.Keys.Any(id => _controller?.IsLargeWidget(id) == true);
        // Any large widget widens the whole panel by 35%; for example, a 400 DIP setting becomes
        // 540 DIP.
        _expandedWidth = Math.Clamp(_settings.SidebarWidth, 240, 560) * (anyLarge ? 1.35 : 1.0);
        // While collapsed the width is left alone; the new value applies on the next expand. While
        // expanded, a held width animation is cleared first, or it would override the new Width.
        if (_expanded) { BeginAnimation(WidthProperty, null); Width = _expandedWidth; }
        // Deferred to Loaded priority so the snap reads ActualWidth after layout has taken the new
        // width.
        if (IsLoaded) Dispatcher.BeginInvoke(SnapToEdge, DispatcherPriority.Loaded);
    }

    private ContextMenu BuildCardMenu(WidgetInstance instance)
    {
        var menu = new ContextMenu();
        if (_controller != null)
            menu.Items.Add(_controller.BuildSizeMenu(instance.Id));

        var detach = new MenuItem { Header = "Detach window" };
        detach.Click += (_, _) => _controller?.DetachInstance(instance.Id);
        menu.Items.Add(detach);
        var settings = new MenuItem { Header = "Settings…" };
        settings.Click += (_, _) => _controller?.OpenSettings(instance.Id);
        menu.Items.Add(settings);
        menu.Items.Add(new Separator());
        var remove = new MenuItem { Header = "Remove widget" };
        remove.Click += (_, _) => _controller?.RemoveInstance(instance.Id);
        menu.Items.Add(remove);
        return menu;
    }

    public void RemoveItem(Guid instanceId)
    {
        if (_slots.Remove(instanceId, out var slot))
        {
            // Detaches the view from the card so it can be reparented elsewhere.
            slot.Card.Child = null;
            HostPanel.Children.Remove(slot.Card);
            RefreshWidgetSizes();
        }
    }

    public void ClearAll()
    {
        // The keys are copied first because RemoveItem changes the dictionary during the loop.
        foreach (var id in _slots.Keys.ToArray())
            RemoveItem(id);
    }

    // ---------- pin / auto-hide ----------

    /// <summary>Pins the sidebar open or enables auto-hide.</summary>
    public void SetPinned(bool pinned)
    {
        _pinned = pinned;
        // The setting is written here so the pin state persists with the rest of the settings.
        _settings.SidebarPinned = pinned;
        if (pinned)
        {
            _autoHideTimer.Stop();
            SetExpanded(true);
        }
        else if (_settings.SidebarAutoHide)
        {
            _autoHideTimer.Start();
        }
    }

    /// <summary>Re-applies config-driven state after a settings change.</summary>
    public void ApplySettings()
    {
        _expandedWidth = Math.Clamp(_settings.SidebarWidth, 240, 560)
                         * (_slots.Keys.Any(id => _controller?.IsLargeWidget(id) == true) ? 1.35 : 1.0);
        _layer = WindowLayerHelper.Parse(_settings.SidebarLayer, WindowLayer.Normal);
        _pinned = _settings.SidebarPinned;
        // Clears any running width animation; otherwise its held value would override the Width
        // set below.
        BeginAnimation(WidthProperty, null);
        _expanded = true;
        Width = _expandedWidth;
        IsHitTestVisible = true;
        if (IsLoaded)
        {
            // Also undoes click-through left by a collapse. Failure is ignored because the window
            // handle may not be ready.
            try { WindowEffects.SetClickThrough(this, false); }
            catch (InvalidOperationException) { }
        }
        if (_settings.SidebarAutoHide && !_pinned) _autoHideTimer.Start();
        else _autoHideTimer.Stop();
        WindowLayerHelper.Apply(this, _layer);
        ApplyLook();
        Dispatcher.BeginInvoke(SnapToEdge, DispatcherPriority.Loaded);
    }

    // Applies opacity / frame / header visibility from current settings.
    private void ApplyLook()
    {
        HeaderText.Visibility = _settings.SidebarShowTitle ? Visibility.Visible : Visibility.Collapsed;
        // With no header, lift the scroller flush (plus a small breathing gap).
        Scroller.Margin = _settings.SidebarShowTitle ? new Thickness(0) : new Thickness(0, 10, 0, 0);
        CardAppearance.Apply(this, _settings.SidebarCardOpacity, _settings.ShowCardFrame, true);
        _contrast?.Refresh();
    }

    // ---------- native chrome ----------

    private void ApplyChrome()
    {
        if (_transparent)
        {
            try { WindowEffects.SetToolWindow(this, true); }
            catch (Exception ex) { Log.Warn("Sidebar chrome effect failed: " + ex.Message); }
            // Transparent mode skips dark mode, backdrop and corners; only the tool-window style
            // is applied.
            return;
        }
        try
        {
            WindowEffects.SetToolWindow(this, true);
            WindowEffects.ApplyImmersiveDarkMode(this, _theme.Current == ThemeKind.Dark);
            // When the system backdrop is not applied, a tinted acrylic is used instead, darker
            // and less opaque in dark theme.
            if (!WindowEffects.ApplySystemBackdrop(this, SystemBackdropStyle.Acrylic))
            {
                bool dark = _theme.Current == ThemeKind.Dark;
                WindowEffects.ApplyAcrylicFallback(this,
                    dark ? Color.FromRgb(16, 16, 22) : Color.FromRgb(236, 240, 246),
                    dark ? 0.78 : 0.88);
            }
            WindowEffects.ApplyCornerPreference(this, WindowCornerPreference.RoundSmall);
        }
        catch (Exception ex) { Log.Warn("Sidebar chrome effect failed: " + ex.Message); }
    }

    /// <summary>Snaps to the configured edge and spans the top→bottom of the chosen monitor.</summary>
    private void SnapToEdge()
    {
        if (!IsLoaded) return;
        var wa = MonitorGeometry.WorkAreaOfId(_settings.SidebarScreenId);
        Top = wa.Top;
        Height = wa.Height;
        if (IsRightEdge())
            Left = wa.Right - ActualWidth;
        else
            Left = wa.Left;
    }

    /// <summary>
    /// Any value other than "left", including an empty one, docks to the right.
    /// </summary>
    private bool IsRightEdge() =>
        !_settings.SidebarEdge.Equals("left", StringComparison.OrdinalIgnoreCase);

    /// <summary>Expands or collapses to the slim strip with a short animation.</summary>
    private void SetExpanded(bool expanded)
    {
        // Skips redundant animations, but still runs when the flag matches and the actual width is
        // off by 1 DIP or more, for example after an interrupted animation.
        if (_expanded == expanded && Math.Abs(ActualWidth - (expanded ? _expandedWidth : CollapsedWidth)) < 1)
            return;
        _expanded = expanded;
        double target = expanded ? _expandedWidth : CollapsedWidth;
        var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(WidthProperty, anim);
        // A collapsed, unpinned strip lets clicks pass to windows beneath; the cursor poll, not
        // clicks, reopens it.
        WindowEffects.SetClickThrough(this, !expanded && !_pinned);
        IsHitTestVisible = expanded;
    }

    private void PollAutoHide()
    {
        if (_pinned || !_settings.SidebarAutoHide || !IsVisible) return;

        var wa = MonitorGeometry.WorkAreaOfId(_settings.SidebarScreenId);
        // Cursor position in DIP via Win32.
        var cursor = WindowEffects.GetCursorPositionDip();
        // Hot zone = the panel's edge strip plus a small margin.
        double stripWidth = _expanded ? _expandedWidth : CollapsedWidth;
        // The zone extends 20 DIP past the panel on both sides, so a 300 DIP panel gives a 340 DIP
        // wide zone.
        var hot = IsRightEdge()
            ? new Rect(wa.Right - stripWidth - 20, wa.Top, stripWidth + 40, wa.Height)
            : new Rect(wa.Left - 20, wa.Top, stripWidth + 40, wa.Height);

        if (hot.Contains(cursor))
        {
            _lastCursorInside = DateTime.UtcNow;
            if (!_expanded) SetExpanded(true);
        }
        else if (_expanded && (DateTime.UtcNow - _lastCursorInside).TotalMilliseconds > 600)
        {
            // Cursor has stayed outside the zone for a while → collapse.
            SetExpanded(false);
        }
    }

    private void OnThemeChanged(object? sender, ThemeKind kind)
    {
        // Theme events may arrive off the UI thread, so the work is marshalled to the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            if (IsLoaded) ApplyChrome();
            ApplyLook(); // refresh frame highlight for the new theme
        });
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Background priority lets WPF process the display change before the work area is measured
        // again.
        Dispatcher.BeginInvoke(SnapToEdge, DispatcherPriority.Background);
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // SystemEvents is static and would otherwise keep this window alive and call it after
        // close.
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _theme.ThemeChanged -= OnThemeChanged;
        _autoHideTimer.Stop();
    }

}
