/*
 * Hosts one widget's view as a borderless, transparent, non-activating desktop card that acts as a
 * detached widget host. Placement runs in stages: the constructor estimates a position from the
 * saved spec, Loaded moves the window to its saved monitor anchor in physical pixels, and
 * CapturePlacement records the monitor id and work-area offsets through the LayoutController.
 * Title-strip drags, edge resizes and MoveTo record placement as user moves. Ordinary location
 * changes go through a 150 ms debounce, and display changes re-apply the saved anchor.
 * Click-through is watched by a polling timer that lifts it while Ctrl is held and shows a
 * floating unlock pill. The context menu routes layer, opacity, theme and resize changes to
 * setters that also persist them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using FenveVex.Core.Diagnostics;
using FenveVex.SDK.Hosting;
using FenveVex.SDK.Widgets;
using FenveVex.SDK.Session;
using FenveVex.SDK.WindowManagement;
using FenveVex.Theming;
using FenveVex.Theming.Controls;
using FenveVex.Theming.Native;

namespace FenveVex.App
{
    /// <summary>
    /// Acts as a detached IWidgetHost: IsDetached is always true, and the host's Show, Hide and
    /// Closed map onto the window's own.
    /// </summary>
    public sealed class WidgetWindow : Window, IWidgetHost, IDisposable
    {
        private readonly WidgetInstance _instance;
        private readonly LayoutController _layout;
        private readonly ISessionContext _session;
        private readonly IThemeService _theme;
        private readonly AppSettings _settings;
        /// <summary>
        /// Holds "dark", "light" or null; the theme menu compares against it, and it is the value
        /// persisted for this widget.
        /// </summary>
        private string? _themeOverride;
        /// <summary>
        /// Kept so the previous per-widget dictionary can be removed before a new one is merged,
        /// which keeps at most one merged at a time.
        /// </summary>
        private ResourceDictionary? _ownTheme;
        private readonly AdaptiveContrast _contrast;
        private Border? _card;
        /// <summary>
        /// Stays within 0..1; every setter clamps before storing.
        /// </summary>
        private double _cardOpacity = 1.0;
        /// <summary>
        /// Read through the getter passed to WindowLayerHelper.Attach, so it must be updated before
        /// the layer is applied.
        /// </summary>
        private WindowLayer _layer;

        /// <summary>
        /// Applied only in ApplyChrome, once the native handle exists; until then _clickThrough
        /// stays false.
        /// </summary>
        private readonly bool _startClickThrough;
        private bool _clickThrough;
        /// <summary>
        /// True from a handle's mouse-down to its mouse-up. It makes IsInteracting true and keeps
        /// the Ctrl-peek from switching click-through back on mid-drag.
        /// </summary>
        private bool _dragResizing;
        /// <summary>
        /// Controls whether the edge handles and the hint badge are shown; Escape or losing
        /// activation turns it off.
        /// </summary>
        private bool _resizeMode;
        /// <summary>
        /// Cursor position, width and Left at resize start, all in DIPs; each move computes its
        /// width from these, not from the previous move.
        /// </summary>
        private Point _resizeStart;
        private double _startWidth;
        private double _startLeft;
        private Border? _leftHandle;
        private Border? _rightHandle;
        private Border? _resizeBadge;
        private TextBlock? _resizeHint;
        /// <summary>
        /// Width range for the current resize drag, recomputed by WidthLimits on each handle press;
        /// the default matches the fallback used when no column panel exists.
        /// </summary>
        private (double Min, double Max) _limits = (260, 520);
        /// <summary>
        /// Set when the saved monitor id matched no connected monitor. A user move, a drag, a
        /// resize press or a successful capture clears it.
        /// </summary>
        private bool _missingSavedMonitor;
        /// <summary>
        /// Saved anchor: the monitor device id plus the card's top-left offset in DIPs from that
        /// monitor's work-area origin.
        /// </summary>
        private string? _savedMonitorDeviceId;
        private double _savedOffsetX;
        private double _savedOffsetY;
        /// <summary>
        /// Starts true, so size and location changes made while building and first positioning the
        /// window are not recorded before Loaded clears it.
        /// </summary>
        private bool _restoringPlacement = true;
        /// <summary>
        /// One-shot debounce: every tick stops the timer before capturing, and each LocationChanged
        /// restarts it.
        /// </summary>
        private readonly DispatcherTimer _placementTimer;
        internal bool IsDragging { get; private set; }
        internal bool IsInteracting => IsDragging || _dragResizing;
        /// <summary>
        /// Window top-left at the start of the most recent title-strip drag, in DIPs.
        /// </summary>
        internal Point? DragOrigin { get; private set; }
        internal bool FluidPlacement => _instance.Settings.FluidPlacement;
        /// <summary>
        /// The chrome puts a 10-DIP margin around the shadow and card, scaled by DesktopScale. For
        /// example, a 300×200 window at scale 1 gives a 280×180 rect starting at Left+10, Top+10.
        /// </summary>
        internal Rect VisibleCardBounds
        {
            get
            {
                var bounds = new Rect(Left, Top, ActualWidth, ActualHeight);
                bounds.Inflate(-10 * DesktopScale, -10 * DesktopScale);
                return bounds;
            }
        }
        /// <summary>
        /// Prefers the saved monitor; otherwise takes the monitor under a point 20 DIPs inside the
        /// top-left corner, so a corner exactly on a monitor edge still resolves.
        /// </summary>
        internal MonitorDescriptor? PlacementMonitor =>
            MonitorGeometry.FindById(_savedMonitorDeviceId) ?? MonitorGeometry.MonitorAt(new Point(Left + 20, Top + 20));

        internal double DesktopScale { get; private set; } = 1.0;
        /// <summary>
        /// Divides by the old scale to recover the unscaled card width, then multiplies by the new
        /// one. For example, Width 450 at scale 1.5 gives a 300 card, which becomes Width 600 at
        /// scale 2. Height follows content through the layout transform and SizeToContent.
        /// </summary>
        internal void SetDesktopScale(double scale)
        {
            // Treats near-equal scales as unchanged, which avoids a needless transform swap and
            // relayout.
            if (Math.Abs(DesktopScale - scale) < 0.0001) return;
            var cardWidth = Width / DesktopScale;
            DesktopScale = scale;
            if (Content is FrameworkElement content) content.LayoutTransform = new ScaleTransform(scale, scale);
            Width = cardWidth * scale;
            UpdateLayout();
        }
        /// <summary>
        /// Backing delegate for the explicit IWidgetHost.Closed event; it is raised from the
        /// window's Closed handler.
        /// </summary>
        private event EventHandler? _hostClosed;

        public WidgetWindow(
            WidgetInstance instance,
            WidgetPlacementSpec spec,
            LayoutController layout,
            ISessionContext session,
            IThemeService theme,
            AppSettings settings)
        {
            _instance = instance ?? throw new System.ArgumentNullException(nameof(instance));
            _layout = layout ?? throw new System.ArgumentNullException(nameof(layout));
            _session = session ?? throw new System.ArgumentNullException(nameof(session));
            _theme = theme ?? throw new System.ArgumentNullException(nameof(theme));
            _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
            // Seeded from the spec so RestoreSavedDisplayPosition and CapturePlacement know the
            // anchor before the user moves anything.
            _savedMonitorDeviceId = spec.MonitorDeviceId;
            _savedOffsetX = spec.MonitorOffsetX;
            _savedOffsetY = spec.MonitorOffsetY;
            _placementTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // Stopping first makes each burst of moves produce a single capture 150 ms after the
            // last LocationChanged.
            _placementTimer.Tick += (_, _) => { _placementTimer.Stop(); CapturePlacement(); };

            Title = instance.EffectiveTitle;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // WPF only allows a transparent window when WindowStyle is None, which is set just
            // above.
            AllowsTransparency = true;
            ShowActivated = false;
            _startClickThrough = spec.ClickThrough;
            // The second argument is the default given to the parser, chosen from the spec's
            // AlwaysOnTop flag.
            _layer = WindowLayerHelper.Parse(spec.Layer, spec.AlwaysOnTop ? WindowLayer.Above : WindowLayer.Normal);
            Topmost = _layer == WindowLayer.Above;
            _cardOpacity = Math.Clamp(spec.Opacity, 0.0, 1.0);

            // These clamped sizes serve as PlaceAt's estimate of the card's bounds; right after
            // PlaceAt, height switches to following content.
            Width = Math.Clamp(spec.Width, 220, 1200);
            Height = Math.Clamp(spec.Height, 120, 1600);
            PlaceAt(spec);
            MaxHeight = double.PositiveInfinity;
            SizeToContent = SizeToContent.Height;
            Background = Brushes.Transparent;
            Content = BuildChrome();

            // Layouts flagged as large go through the same content-sizing reset used at runtime.
            if (_layout.IsLargeWidget(_instance.Id)) ApplyContentSizing(true);

            // Escape ends resize mode. Deactivation also ends it, but not while a handle drag
            // holds the mouse.
            KeyDown += (_, e) => { if (e.Key == Key.Escape && _resizeMode) SetResizeMode(false); };
            Deactivated += (_, _) => { if (_resizeMode && !_dragResizing) SetResizeMode(false); };
            // Attached before RefreshCardAppearance, which refreshes contrast as its last step.
            _contrast = AdaptiveContrast.Attach(this);
            ApplyOwnTheme(spec.Theme);
            RefreshCardAppearance();
            _theme.ThemeChanged += OnThemeChanged;
            // Long-lived publishers hold references to their subscribers, so the theme and display
            // handlers are removed on Closed to release this window.
            Closed += (_, _) => _theme.ThemeChanged -= OnThemeChanged;
            Closed += (_, _) => _clickThroughWatch?.Stop();
            SourceInitialized += (_, _) =>
            {
                // The native handle first exists here, so the message hook and click-through setup
                // can only happen now.
                var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                source?.AddHook(ContentHeightWindowProc);
                // Sends WM_GETMINMAXINFO through the hook just added, with maximum sizes of 32767
                // pixels. The unmanaged buffer is freed in finally whatever SendMessage returns.
                var size = Marshal.AllocHGlobal(Marshal.SizeOf<MinMaxInfo>());
                try
                {
                    Marshal.StructureToPtr(new MinMaxInfo { MaxSize = new PixelPoint { X = 32767, Y = 32767 }, MaxTrackSize = new PixelPoint { X = 32767, Y = 32767 } }, size, false);
                    SendMessage(new WindowInteropHelper(this).Handle, WmGetMinMaxInfo, IntPtr.Zero, size);
                }
                finally { Marshal.FreeHGlobal(size); }
                ApplyChrome();
            };
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            // Given a getter rather than a value, so later SetLayer calls are seen through _layer.
            WindowLayerHelper.Attach(this, () => _layer);
            Loaded += (_, _) =>
            {
                // Moves to the anchor first and clears the restore flag afterwards, so the
                // LocationChanged from that move does not start the debounce.
                RestoreMonitorAnchor(spec);
                _restoringPlacement = false;
                _instance.ViewModel.Activate(_session);
                _layout.SetDetachedSize(_instance.Id, Width, ActualHeight);
                CapturePlacement();
            };
            LocationChanged += (_, _) =>
            {
                // Drags and resizes capture placement themselves when they finish, so their
                // intermediate moves are ignored here.
                if (!_restoringPlacement && !IsInteracting) { _placementTimer.Stop(); _placementTimer.Start(); }
            };
            SizeChanged += (_, _) =>
            {
                // Zero sizes during layout or hiding are not recorded.
                if (!_restoringPlacement && ActualWidth > 0 && ActualHeight > 0)
                    _layout.SetDetachedSize(_instance.Id, ActualWidth, ActualHeight);
            };
            Closed += (_, _) =>
            {
                _placementTimer.Stop();
                // Detaching the view lets it be parented again elsewhere, since a WPF element can
                // have only one parent.
                if (_card != null) { _card.Child = null; _card = null; }
                _instance.ViewModel.Deactivate();
                _hostClosed?.Invoke(this, System.EventArgs.Empty);
            };
        }

        public System.Guid InstanceId => _instance.Id;
        /// <summary>
        /// The "N" format writes the Guid as 32 hex digits without hyphens.
        /// </summary>
        public string HostName => $"window:{_instance.Id:N}";
        public bool IsDetached => true;
        /// <summary>
        /// Hiding maps to Hidden, not Collapsed.
        /// </summary>
        public bool HostVisible { get => Visibility == Visibility.Visible; set => Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        event System.EventHandler? IWidgetHost.Closed { add => _hostClosed += value; remove => _hostClosed -= value; }
        /// <summary>
        /// A window that never loaded has no Closed event to run, so the view model is deactivated
        /// and the theme and display subscriptions are removed directly.
        /// </summary>
        public void Dispose()
        {
            // A loaded window is closed instead; its Closed handlers do the same cleanup and also
            // stop timers and detach the view.
            if (IsLoaded) Close();
            else
            {
                _instance.ViewModel.Deactivate();
                _theme.ThemeChanged -= OnThemeChanged;
                SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            }
        }

        public WindowLayer Layer => _layer;

        /// <summary>
        /// Only Above or Normal can be reached this way; Desktop needs SetLayer.
        /// </summary>
        public void SetAlwaysOnTop(bool alwaysOnTop)
        {
            SetLayer(alwaysOnTop ? WindowLayer.Above : WindowLayer.Normal);
        }

        public void SetLayer(WindowLayer layer)
        {
            _layer = layer;
            WindowLayerHelper.Apply(this, layer);
            // Persisted under the helper's string key rather than the enum value.
            _layout.SetDetachedFlags(_instance.Id, layer: WindowLayerHelper.ToKey(layer));
        }

        public void SetClickThrough(bool clickThrough)
        {
            _clickThrough = clickThrough;
            // Any Ctrl-peek in progress is dropped, so the watch starts from the state just
            // chosen.
            _tempInteractive = false;
            WindowEffects.SetClickThrough(this, clickThrough);
            _layout.SetDetachedFlags(_instance.Id, clickThrough: clickThrough);
            UpdateClickThroughWatch();
        }

        // Polls while click-through is on so the desktop "peeks" have a way
        // back: holding Ctrl temporarily makes the card interactive again.
        private void UpdateClickThroughWatch()
        {
            if (_clickThrough)
            {
                // Created once and reused for the window's lifetime; the Closed handler stops it.
                _clickThroughWatch ??= CreateWatch();
                _clickThroughWatch.Start();
            }
            else
            {
                _clickThroughWatch?.Stop();
                HideUnlockPill();
            }
        }

        private System.Windows.Threading.DispatcherTimer CreateWatch()
        {
            // Background priority puts the polling behind input and rendering work on the
            // dispatcher.
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = System.TimeSpan.FromMilliseconds(150) };
            timer.Tick += (_, _) => WatchClickThrough();
            return timer;
        }

        private void WatchClickThrough()
        {
            // Also covers a hidden window, so the pill never lingers over an invisible card.
            if (!_clickThrough || !IsVisible) { HideUnlockPill(); return; }
            var cursor = WindowEffects.GetCursorPositionDip();
            bool overCard = new Rect(Left, Top, ActualWidth, ActualHeight).Contains(cursor);
            bool overPill = _unlockPill is { IsVisible: true }
                && new Rect(_unlockPill.Left, _unlockPill.Top, _unlockPill.ActualWidth, _unlockPill.ActualHeight).Contains(cursor);
            // The high bit of GetAsyncKeyState is set while the key is currently down.
            bool ctrl = (GetAsyncKeyState(VkControl) & 0x8000) != 0;
            // Interactivity is borrowed only while Ctrl is held. Never latch it
            // on, or this transparent card would steal clicks after releasing.
            if (overCard && ctrl && !_tempInteractive)
            {
                _tempInteractive = true;
                WindowEffects.SetClickThrough(this, false);
            }
            else if (_tempInteractive && !_menuOpen && !_dragResizing && (!overCard || !ctrl))
            {
                _tempInteractive = false;
                WindowEffects.SetClickThrough(this, true);
            }
            // MaxValue marks "not hovering". The first hovering tick stamps the time, and with 150
            // ms ticks the pill appears on the fourth tick, about 450 ms in, the first past 400.
            if (overCard || overPill)
            {
                if (_hoverSince == System.DateTime.MaxValue) _hoverSince = System.DateTime.UtcNow;
                if ((System.DateTime.UtcNow - _hoverSince).TotalMilliseconds > 400) ShowUnlockPill();
            }
            else
            {
                _hoverSince = System.DateTime.MaxValue;
                HideUnlockPill();
            }
        }

        private void ShowUnlockPill()
        {
            // Built once and reused; only its position changes on later calls.
            if (_unlockPill == null)
            {
                // One border is both the visual background and the hit target, so it must belong
                // to exactly one parent: hosting it in the window that owns the mouse handlers.
                var label = new TextBlock { Text = "Turn off click-through", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var hint = new TextBlock
                {
                    Text = "or hold Ctrl",
                    FontSize = 10.5,
                    Foreground = new SolidColorBrush(Color.FromArgb(176, 255, 255, 255)),
                    Margin = new System.Windows.Thickness(8, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                stack.Children.Add(label); stack.Children.Add(hint);
                var border = new Border { CornerRadius = new System.Windows.CornerRadius(11), Padding = new System.Windows.Thickness(11, 5, 11, 5), Cursor = System.Windows.Input.Cursors.Hand, Child = stack };
                border.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                // A separate topmost, non-activating window, so the pill stays clickable while the
                // card itself passes clicks through.
                _unlockPill = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Topmost = true, SizeToContent = SizeToContent.WidthAndHeight, Content = border };
                // A left click turns click-through off entirely and persists that; a right click
                // opens the same menu as the card.
                border.MouseLeftButtonUp += (_, e) => { e.Handled = true; SetClickThrough(false); };
                border.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenMenu(); };
                Closed += (_, _) => _unlockPill?.Close();
            }
            if (!_unlockPill.IsVisible) _unlockPill.Show();
            // Right-aligned 18 DIPs inside the card's right edge, and never left of the card. For
            // example, a 300-wide card and 160-wide pill put the pill at Left+122.
            _unlockPill.Left = Left + System.Math.Max(0, ActualWidth - _unlockPill.ActualWidth - 18);
            _unlockPill.Top = Top + 16;
        }

        private void HideUnlockPill()
        {
            if (_unlockPill is { IsVisible: true }) _unlockPill.Hide();
        }

        private void OpenMenu()
        {
            var menu = BuildContextMenu();
            // While true, the Ctrl-peek is not reverted, so the menu can still be used after Ctrl
            // is released.
            _menuOpen = true;
            menu.Closed += (_, _) => _menuOpen = false;
            menu.IsOpen = true;
        }

        public void SetWindowOpacity(double opacity)
        {
            _cardOpacity = Math.Clamp(opacity, 0.0, 1.0);
            RefreshCardAppearance();
            // Persists the clamped value, so out-of-range input is stored within 0..1.
            _layout.SetDetachedFlags(_instance.Id, opacity: _cardOpacity);
        }

        public void RefreshCardAppearance()
        {
            CardAppearance.Apply(this, _cardOpacity, showFrame: _settings.ShowCardFrame);
            if (_instance.View is ContentControl host && host.Content is Border wrapper)
            {
                // The wrapper always carries the theme's card chrome; when the
                // frame switch is off we neutralize it so content sits flush.
                if (_settings.ShowCardFrame)
                {
                    // Clearing the local values lets the wrapper's style or theme values apply
                    // again.
                    wrapper.ClearValue(Border.PaddingProperty);
                    wrapper.ClearValue(Border.BorderThicknessProperty);
                }
                else
                {
                    wrapper.Padding = new Thickness(0);
                    wrapper.BorderThickness = new Thickness(0);
                }
            }
            // Contrast is recomputed last, after opacity and frame changes are in place.
            _contrast?.Refresh();
        }

        /// <summary>
        /// Gives this widget its own appearance, overriding the app theme.
        /// </summary>
        public void SetWidgetTheme(string? theme)
        {
            ApplyOwnTheme(theme);
            RefreshCardAppearance();
            // Persists the normalized override, so input that names neither dark nor light is
            // stored as null.
            _layout.SetDetachedTheme(_instance.Id, _themeOverride);
        }

        /// <summary>
        /// Resources merged into the window are found before application-level resources by the
        /// SetResourceReference lookups in the chrome. Merging a Dark or Light dictionary therefore
        /// overrides the app theme for this card only.
        /// </summary>
        private void ApplyOwnTheme(string? theme)
        {
            var kind = ThemeManager.ParseOverride(theme);
            // Only Dark and Light get a stored key; anything else means following the app theme.
            _themeOverride = kind switch { ThemeKind.Dark => "dark", ThemeKind.Light => "light", _ => null };
            if (_ownTheme != null) { Resources.MergedDictionaries.Remove(_ownTheme); _ownTheme = null; }
            if (kind is { } dictKind)
            {
                _ownTheme = ThemeManager.LoadDictionary(dictKind);
                Resources.MergedDictionaries.Add(_ownTheme);
            }
        }

        private void OnThemeChanged(object? sender, ThemeKind kind)
        {
            // Runs on the window's dispatcher thread after the current handler returns, not
            // inline.
            Dispatcher.BeginInvoke(new System.Action(RefreshCardAppearance));
        }

        public void MoveTo(double x, double y)
        {
            // An explicit move clears the missing-monitor state, so the new position is recorded
            // as the anchor.
            _missingSavedMonitor = false;
            var monitor = MonitorGeometry.MonitorAt(new Point(x + 20, y + 20)) ?? PlacementMonitor;
            var work = monitor?.WorkAreaDip ?? MonitorGeometry.PrimaryWorkAreaDip();
            // In non-fluid mode it clamps with a 16-DIP margin, and Math.Max keeps the range valid
            // when the card is wider than the work area. For example, work area 0..1920, width 300
            // and x 1800 give Left 1604.
            Left = FluidPlacement ? x : Math.Clamp(x, work.Left + 16, Math.Max(work.Left + 16, work.Right - ActualWidth - 16));
            Top = FluidPlacement ? y : Math.Clamp(y, work.Top + 16, Math.Max(work.Top + 16, work.Bottom - ActualHeight - 16));
            CapturePlacement(true);
        }

        /// <summary>
        /// Spacing moves take the same clamped, user-recorded path as MoveTo.
        /// </summary>
        public void MoveForSpacing(double x, double y) => MoveTo(x, y);

        public void ApplyContentSizing(bool large)
        {
            // Resets height to follow content with no ceiling and requests a new measure pass.
            MaxHeight = double.PositiveInfinity;
            SizeToContent = SizeToContent.Height;
            InvalidateMeasure();
        }

        private FrameworkElement BuildChrome()
        {
            // Layers, back to front: the shadow, the card holding the view, the two edge handles
            // and the hint badge. The shadow and card share the 10-DIP margin that
            // VisibleCardBounds subtracts.
            var root = new Grid { Background = Brushes.Transparent };

            var shadow = new Border { Margin = new Thickness(10), CornerRadius = new CornerRadius(18) };
            shadow.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
            shadow.SetResourceReference(UIElement.EffectProperty, "CardShadow");
            root.Children.Add(shadow);

            var card = new Border { Margin = new Thickness(10), Background = Brushes.Transparent };
            // Detaches the view from any previous host first, since it can have only one parent.
            ViewParenting.Release(_instance.View);
            card.Child = _instance.View;
            _card = card;
            root.Children.Add(card);

            // A tunneling preview event, so the drag can start before child controls see the
            // press; OnStripDrag lets controls keep their own clicks.
            root.PreviewMouseLeftButtonDown += OnStripDrag;

            // Right-click anywhere on the widget opens its menu — no need to aim at the
            // thin ring around the card.
            root.MouseRightButtonUp += (_, args) => { OpenMenu(); args.Handled = true; };

            // Created collapsed; SetResizeMode shows them.
            _leftHandle = BuildEdgeHandle(System.Windows.HorizontalAlignment.Left);
            _rightHandle = BuildEdgeHandle(System.Windows.HorizontalAlignment.Right);
            root.Children.Add(_leftHandle);
            root.Children.Add(_rightHandle);

            _resizeHint = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            };
            // Not hit-testable, so the badge never blocks a drag or click underneath it.
            _resizeBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(224, 22, 22, 26)),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                Child = _resizeHint
            };
            root.Children.Add(_resizeBadge);

            return root;
        }

        private void OnStripDrag(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the resize handles and on interactive controls are left to them.
            if (e.OriginalSource is DependencyObject source)
            {
                // Walks up from the clicked element to the root grid. Non-visual elements, such as
                // text runs, end the walk because VisualTreeHelper.GetParent only accepts visuals.
                for (DependencyObject? candidate = source;
                    candidate != null && candidate != sender;
                    candidate = candidate is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(candidate) : null)
                {
                    if (candidate == _leftHandle || candidate == _rightHandle) return;
                    if (candidate is System.Windows.Controls.Primitives.ButtonBase ||
                        candidate is System.Windows.Controls.Primitives.ScrollBar ||
                        candidate is System.Windows.Controls.TextBox ||
                        candidate is System.Windows.Controls.Slider) return;
                }
            }
            // A click-through card does not start drags, even during a Ctrl-peek.
            if (_clickThrough) return;
            try
            {
                _layout.BeginManualPlacement();
                _missingSavedMonitor = false;
                // Marking the event handled stops the press from reaching child controls, and
                // stopping the timer keeps a pending debounce from capturing mid-drag.
                e.Handled = true;
                _placementTimer.Stop();
                DragOrigin = new Point(Left, Top);
                IsDragging = true;
                // DragMove blocks until the button is released and throws
                // InvalidOperationException if the left button is not down; the catch below
                // absorbs that.
                DragMove();
                IsDragging = false;
                // Picks the monitor under the physical cursor at release and converts the window's
                // pixel top-left to DIPs relative to that monitor's work area. For example, 2400
                // px at 144 DPI is 1600 DIPs, which minus a work-area X of 1280 gives offset 320.
                if (GetCursorPos(out var cursor) &&
                    FloatingPlacement.MonitorForPointer(MonitorGeometry.EnumerateMonitors(), new Point(cursor.X, cursor.Y)) is { } changed)
                {
                    _savedMonitorDeviceId = changed.DeviceId;
                    if (GetWindowRect(new WindowInteropHelper(this).Handle, out var releasedPixels))
                    {
                        _savedOffsetX = releasedPixels.Left * 96.0 / changed.DpiX - changed.WorkAreaDip.X;
                        _savedOffsetY = releasedPixels.Top * 96.0 / changed.DpiY - changed.WorkAreaDip.Y;
                        RestoreSavedDisplayPosition();
                    }
                }
                // Snaps both axes, then reads back Left and Top, because MoveTo may have clamped
                // them. For example, 103 snaps to 102 on the 6-DIP grid.
                var snapped = SnapAxis(Left);
                var snappedTop = SnapAxis(Top);
                MoveTo(snapped, snappedTop);
                snapped = Left;
                snappedTop = Top;
                // The monitor is chosen from the card's horizontal center and at most 40 DIPs down
                // its height.
                var monitor = MonitorGeometry.MonitorAt(new Point(snapped + ActualWidth / 2, snappedTop + Math.Min(ActualHeight, 80) / 2));
                _layout.SetDetachedPosition(_instance.Id, snapped, snappedTop, monitor?.Number ?? 0);
                CapturePlacement(true);
                _layout.KeepManualPosition(_instance.Id);
            }
            catch (System.InvalidOperationException)
            {
            }
            finally
            {
                // Reset even when DragMove throws, so IsInteracting cannot stay stuck on.
                IsDragging = false;
            }
        }

        // ------------------------------------------------------------------ resize

        private Border BuildEdgeHandle(System.Windows.HorizontalAlignment side)
        {
            // The visible accent bar is 5×46 DIPs, centered inside a 14-DIP transparent strip that
            // serves as the actual hit target.
            var bar = new Border
            {
                Width = 5,
                Height = 46,
                CornerRadius = new CornerRadius(2.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            bar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            // The strip is inset 3 DIPs on its outer side and 14 DIPs top and bottom; Tag records
            // the side for OnHandleMove.
            var handle = new Border
            {
                Width = 14,
                HorizontalAlignment = side,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                Margin = new Thickness(side == System.Windows.HorizontalAlignment.Left ? 3 : 0, 14, side == System.Windows.HorizontalAlignment.Right ? 3 : 0, 14),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeWE,
                Visibility = Visibility.Collapsed,
                Child = bar,
                Tag = side
            };
            handle.MouseLeftButtonDown += OnHandleDown;
            handle.MouseMove += OnHandleMove;
            handle.MouseLeftButtonUp += OnHandleUp;
            return handle;
        }
        private void SetResizeMode(bool on)
        {
            _resizeMode = on;
            var visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (_leftHandle != null) _leftHandle.Visibility = visibility;
            if (_rightHandle != null) _rightHandle.Visibility = visibility;
            if (_resizeBadge != null) _resizeBadge.Visibility = visibility;
            if (on)
            {
                UpdateResizeHint();
                // Activation lets Escape reach the window's KeyDown and lets Deactivated end the
                // mode.
                Activate();
            }
        }

        private (double Min, double Max) WidthLimits()
        {
            // The padding is the chrome width around the column panel, taken from the current
            // layout, or 40 when the panel has not been measured yet.
            var panel = FindPanel(this);
            var padding = panel != null && panel.ActualWidth > 0
                ? Math.Max(0, ActualWidth - panel.ActualWidth)
                : 40;
            if (panel == null) return (FallbackMinWidth, 520);

            var columns = panel.UsefulColumns;
            // One usable column always sets the floor; extra columns keep
            // their own readable maximum instead of inheriting the floor's.
            var minimum = panel.MinColumnWidth + padding;
            // The maximum counts readable columns plus their gaps and padding. For example, a 240
            // minimum column, 40 padding, 2 columns and a 12 gap give a range of 280 to 732.
            var maximum = columns * MaxColumnWidth + (columns - 1) * panel.ColumnGap + padding;
            var work = MonitorGeometry.WorkAreaFor(new Point(Left + 20, Top + 20), 0);
            // Never wider than the work area less 20, but never below the minimum, so the returned
            // range is always valid.
            maximum = Math.Min(maximum, Math.Max(minimum, work.Width - 20));
            return (Math.Round(minimum), Math.Round(Math.Max(minimum, maximum)));
        }

        private void UpdateResizeHint()
        {
            if (_resizeHint == null) return;
            var panel = FindPanel(this);
            var columns = panel?.ColumnCount ?? 1;
            // Uses the singular "column" only for a count of 1.
            _resizeHint.Text = $"{columns} column{(columns == 1 ? string.Empty : "s")} · drag the edges · Esc to finish";
        }

        private void OnHandleDown(object sender, MouseButtonEventArgs e)
        {
            _layout.BeginManualPlacement();
            _missingSavedMonitor = false;
            _dragResizing = true;
            _resizeStart = WindowEffects.GetCursorPositionDip();
            _startWidth = ActualWidth;
            _startLeft = Left;
            // Limits are computed once per drag, so a column count that changes mid-drag does not
            // shift the range.
            _limits = WidthLimits();
            (sender as System.Windows.UIElement)?.CaptureMouse();
            e.Handled = true;
        }

        private void OnHandleMove(object sender, MouseEventArgs e)
        {
            if (!_dragResizing || (sender as FrameworkElement)?.Tag is not System.Windows.HorizontalAlignment side) return;
            // Uses screen-space cursor positions because the window itself moves during left-edge
            // resizes, which would shift element-relative coordinates.
            var cursor = WindowEffects.GetCursorPositionDip();
            var dx = cursor.X - _resizeStart.X;
            // Grabbing the right edge pulls the opposite edge, so the left side
            // must stay anchored while the left/center-anchored columns widen.
            var width = side == System.Windows.HorizontalAlignment.Right ? _startWidth + dx : _startWidth - dx;
            // Snap to a whole-pixel width: widget text under ClearType can
            // end up at a fractional width, and a caret on that edge reads
            // as a one-pixel border.
            width = Math.Round(Math.Clamp(width, _limits.Min, _limits.Max));
            // Moves Left by the width change, so the right edge stays put. For example, start Left
            // 500, width 300 and dx −40 give width 340 and Left 460, with the right edge still at
            // 800.
            if (side == System.Windows.HorizontalAlignment.Left) Left = _startLeft + (_startWidth - width);
            Width = width;
            UpdateResizeHint();
            e.Handled = true;
        }

        private void OnHandleUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragResizing) return;
            _dragResizing = false;
            (sender as System.Windows.UIElement)?.ReleaseMouseCapture();
            // Persists size and position before CapturePlacement records the monitor anchor.
            _layout.SetDetachedSize(_instance.Id, Width, ActualHeight);
            _layout.SetDetachedPosition(_instance.Id, Left, Top);
            // A resize from the left edge moves the window, so it is captured as a user move.
            CapturePlacement(true);
            _layout.KeepManualPosition(_instance.Id);
            // Loaded priority runs after the layout pass at the new width, so the hint shows the
            // updated column count.
            Dispatcher.BeginInvoke(new System.Action(UpdateResizeHint), System.Windows.Threading.DispatcherPriority.Loaded);
            e.Handled = true;
        }
        /// <summary>
        /// Depth-first search returning the first ResponsiveColumns in visual-tree order, or null
        /// when there is none, for example before the view's template is applied.
        /// </summary>
        private static ResponsiveColumns? FindPanel(DependencyObject root)
        {
            var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is ResponsiveColumns panel) return panel;
                var nested = FindPanel(child);
                if (nested != null) return nested;
            }
            return null;
        }
        /// <summary>
        /// True while a Ctrl-peek has temporarily switched click-through off.
        /// </summary>
        private bool _tempInteractive;

        private bool _menuOpen;
        private DispatcherTimer? _clickThroughWatch;
        private Window? _unlockPill;
        /// <summary>
        /// MaxValue is the "not hovering" sentinel that WatchClickThrough resets to.
        /// </summary>
        private System.DateTime _hoverSince = System.DateTime.MaxValue;
        private const int VkControl = 0x11;
        /// <summary>
        /// FallbackMinWidth is the minimum when no column panel exists; MaxColumnWidth caps each
        /// column when computing the maximum width.
        /// </summary>
        private const double FallbackMinWidth = 260;
        private const double MaxColumnWidth = 340;
        /// <summary>
        /// Win32 WM_MOVING and WM_GETMINMAXINFO message ids, handled in ContentHeightWindowProc.
        /// </summary>
        private const int WmMoving = 0x0216;
        private const int WmGetMinMaxInfo = 0x0024;
        /// <summary>
        /// SetWindowPos flags: keep the size, keep the z-order and do not activate, so restores
        /// only move the window.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// The rectangle is in the screen coordinates Win32 reports, which the placement code
        /// treats as pixels.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out PixelRect rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out PixelPoint point);

        /// <summary>
        /// Used in polling instead of WPF keyboard state, which only tracks keys while this
        /// application has focus.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        private double SnapAxis(double value)
        {
            // Fluid placement and layouts without grid snap leave the value unchanged; otherwise
            // it rounds to the nearest multiple of 6 DIPs.
            if (FluidPlacement || !_layout.IsGridSnapEnabled(_instance.Id)) return value;
            return Math.Round(value / 6.0) * 6.0;
        }

        private void OnDisplaySettingsChanged(object? sender, System.EventArgs e)
        {
            // Deferred to ApplicationIdle, so the repositioning runs on the UI thread after
            // pending layout and input work.
            Dispatcher.BeginInvoke(() => RestoreSavedDisplayPosition(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        public void RestoreSavedDisplayPosition()
        {
            // Skipped during drags and resizes, before load and without an anchor. It also waits
            // while the left button is down, since a drag may be starting.
            if (IsInteracting || !IsLoaded || string.IsNullOrEmpty(_savedMonitorDeviceId)) return;
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            var monitor = MonitorGeometry.FindById(_savedMonitorDeviceId);
            // A missing monitor is only flagged and the window is not moved, so the anchor
            // survives until that monitor returns.
            _missingSavedMonitor = monitor == null;
            if (monitor == null) return;
            _restoringPlacement = true;
            try
            {
                // Converts the anchor to pixels. In fluid mode that is (work-area origin + offset)
                // × DPI/96, for example (0 + 100) × 144/96 = 150 px; otherwise FloatingPlacement
                // computes it from the card size.
                var target = FluidPlacement
                    ? new Point((monitor.WorkAreaDip.X + _savedOffsetX) * monitor.DpiX / 96.0, (monitor.WorkAreaDip.Y + _savedOffsetY) * monitor.DpiY / 96.0)
                    : FloatingPlacement.RestorePixels(monitor, _savedOffsetX, _savedOffsetY, ActualWidth, ActualHeight);
                // Within 1 pixel counts as already placed, so rounding never causes a redundant
                // move.
                if (GetWindowRect(new WindowInteropHelper(this).Handle, out var current) &&
                    Math.Abs(current.Left - target.X) <= 1 && Math.Abs(current.Top - target.Y) <= 1) return;
                // The restore flag stays set across SetWindowPos, so the LocationChanged it raises
                // does not restart the debounce.
                SetWindowPos(new WindowInteropHelper(this).Handle, System.IntPtr.Zero,
                    (int)Math.Round(target.X), (int)Math.Round(target.Y), 0, 0,
                    SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            }
            finally { _restoringPlacement = false; }
        }

        private bool ClickThroughEnabled => WindowEffects.IsClickThrough(this);

        private ContextMenu BuildContextMenu()
        {
            // Rebuilt on every open, so checkmarks always reflect the current state.
            var menu = new ContextMenu { PlacementTarget = this };

            var layerMenu = new MenuItem { Header = "Layer" };
            void AddLayer(string header, WindowLayer layer)
            {
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = _layer == layer };
                item.Click += (_, _) => SetLayer(layer);
                layerMenu.Items.Add(item);
            }
            AddLayer("Always on top", WindowLayer.Above);
            AddLayer("Normal", WindowLayer.Normal);
            AddLayer("On desktop (behind windows)", WindowLayer.Desktop);
            menu.Items.Add(layerMenu);

            var clickThrough = new MenuItem { Header = "Click-through", IsCheckable = true, IsChecked = _clickThrough };
            // A checkable MenuItem toggles IsChecked before raising Click, so the handler passes
            // the new state.
            clickThrough.Click += (_, _) => SetClickThrough(clickThrough.IsChecked);
            menu.Items.Add(clickThrough);

            var opacityMenu = new MenuItem { Header = "Background opacity" };
            foreach (var level in new[] { 0.0, 0.2, 0.4, 0.6, 0.8, 1.0 })
            {
                var percent = (int)Math.Round(level * 100);
                var item = new MenuItem
                {
                    Header = percent == 0 ? "0% (text only)" : $"{percent}%",
                    IsCheckable = true,
                    IsChecked = System.Math.Abs(_cardOpacity - level) < 0.01
                };
                // Each loop iteration has its own level variable, so every item sets its own
                // value.
                item.Click += (_, _) => SetWindowOpacity(level);
                opacityMenu.Items.Add(item);
            }
            menu.Items.Add(opacityMenu);

            var themeMenu = new MenuItem { Header = "Theme" };
            void AddTheme(string header, string? key)
            {
                var item = new MenuItem
                {
                    Header = header,
                    IsCheckable = true,
                    IsChecked = string.Equals(_themeOverride, key, System.StringComparison.OrdinalIgnoreCase)
                };
                item.Click += (_, _) => SetWidgetTheme(key);
                themeMenu.Items.Add(item);
            }
            // A null key matches a null override, which checks "Same as app" when no per-widget
            // theme is set.
            AddTheme("Same as app", null);
            AddTheme("Dark", "dark");
            AddTheme("Light", "light");
            themeMenu.Items.Add(new Separator());
            var frame = new MenuItem
            {
                Header = "Card frame (all widgets)",
                IsCheckable = true,
                IsChecked = _layout.ShowCardFrame
            };
            // This switch affects every widget through the layout controller, not just this card.
            frame.Click += (_, _) => _layout.SetCardFrame(frame.IsChecked);
            themeMenu.Items.Add(frame);
            menu.Items.Add(themeMenu);

            menu.Items.Add(_layout.BuildSizeMenu(_instance.Id));

            menu.Items.Add(new Separator());

            var resize = new MenuItem { Header = _resizeMode ? "Done resizing" : "Resize width" };
            resize.Click += (_, _) => SetResizeMode(!_resizeMode);
            menu.Items.Add(resize);

            var settings = new MenuItem { Header = "Settings…" };
            settings.Click += (_, _) => _layout.OpenSettings(_instance.Id);
            menu.Items.Add(settings);

            var dock = new MenuItem { Header = "Dock to sidebar" };
            dock.Click += (_, _) => _layout.DockInstance(_instance.Id);
            menu.Items.Add(dock);

            var remove = new MenuItem { Header = "Remove widget" };
            remove.Click += (_, _) => _layout.RemoveInstance(_instance.Id);
            menu.Items.Add(remove);

            return menu;
        }

        /// <summary>
        /// Without a saved monitor id, raw coordinates are kept when they overlap some monitor by
        /// at least 48×48 DIPs. Otherwise the card is clamped into a resolved work area, for
        /// example when it was saved on a display now gone.
        /// </summary>
        private void PlaceAt(WidgetPlacementSpec spec)
        {
            if (string.IsNullOrEmpty(spec.MonitorDeviceId))
            {
                var oldBounds = new Rect(spec.X, spec.Y, Width, Height);
                if (MonitorGeometry.EnumerateMonitors().Any(m =>
                {
                    var v = Rect.Intersect(oldBounds, m.BoundsDip);
                    return !v.IsEmpty && v.Width >= 48 && v.Height >= 48;
                })) { Left = spec.X; Top = spec.Y; return; }
            }
            var monitor = MonitorGeometry.FindById(spec.MonitorDeviceId);
            // Falls back from the saved monitor to the one under a point 20 DIPs inside the card,
            // or to the saved monitor index.
            var work = monitor?.WorkAreaDip ?? MonitorGeometry.WorkAreaFor(new Point(spec.X + 20, spec.Y + 20), spec.MonitorIndex);
            // Keep the full card on its saved screen, clamping only when a
            // disconnect, console-sleep quirk, or resolution change moved its
            // previous work-area coordinates entirely outside that monitor.
            var safe = MonitorGeometry.ClampToWorkArea(new Rect(spec.X, spec.Y, Width, Height), work);
            Left = safe.X;
            Top = safe.Y;
        }

        private void RestoreMonitorAnchor(WidgetPlacementSpec spec)
        {
            if (string.IsNullOrEmpty(spec.MonitorDeviceId)) return;
            var monitors = MonitorGeometry.EnumerateMonitors();
            // Device ids match case-insensitively, here and when the menu compares theme keys.
            var monitor = monitors.FirstOrDefault(m => string.Equals(m.DeviceId, spec.MonitorDeviceId, System.StringComparison.OrdinalIgnoreCase));
            _missingSavedMonitor = monitor == null;
            // Even when the saved monitor is missing, the card lands on the primary monitor, or
            // failing that the first, using the saved offsets.
            monitor ??= monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
            if (monitor == null) return;
            var target = FluidPlacement
                ? new Point((monitor.WorkAreaDip.X + spec.MonitorOffsetX) * monitor.DpiX / 96.0, (monitor.WorkAreaDip.Y + spec.MonitorOffsetY) * monitor.DpiY / 96.0)
                : FloatingPlacement.RestorePixels(monitor, spec.MonitorOffsetX, spec.MonitorOffsetY, Width, ActualHeight);
            SetWindowPos(new WindowInteropHelper(this).Handle, System.IntPtr.Zero,
                (int)Math.Round(target.X), (int)Math.Round(target.Y), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Stores physical pixels only for deliberate moves. Ordinary relayout uses the last
        /// user-approved pixel rectangle and monitor, preventing scale, focus, insertion, and
        /// momentary-work-area writes from creating a second layout.
        /// </summary>
        public void CapturePlacement(bool userMove = false)
        {
            // Never records during a restore, before load, or mid-interaction unless the call
            // comes from the interaction itself.
            if (_restoringPlacement || !IsLoaded || (IsInteracting && !userMove)) return;
            // A non-user capture with an anchor re-applies that anchor and records only the size,
            // so relayout cannot drift the saved position.
            if (!userMove && !string.IsNullOrEmpty(_savedMonitorDeviceId))
            {
                RestoreSavedDisplayPosition();
                _layout.SetDetachedSize(_instance.Id, ActualWidth, ActualHeight);
                return;
            }
            if (_missingSavedMonitor && !userMove) return;
            if (!GetWindowRect(new WindowInteropHelper(this).Handle, out var windowRect)) return;
            var monitors = MonitorGeometry.EnumerateMonitors();
            // The reference point is the horizontal center, up to 20 px below the top. For
            // example, a rect spanning 100..500 with top 50 gives (300, 70).
            var center = new Point((windowRect.Left + windowRect.Right) / 2.0, windowRect.Top + Math.Min(40, windowRect.Bottom - windowRect.Top) / 2.0);
            var monitor = monitors.FirstOrDefault(m =>
            {
                var b = m.BoundsDip;
                // Converts each monitor's DIP bounds into pixel bounds using its DPI, so the hit
                // test happens in GetWindowRect's space.
                var pixels = new Rect(b.X * m.DpiX / 96.0, b.Y * m.DpiY / 96.0, m.PixelWidth, m.PixelHeight);
                return pixels.Contains(center);
            });
            monitor ??= MonitorGeometry.FindById(_savedMonitorDeviceId);
            if (monitor == null) return;
            var work = FloatingPlacement.PixelWorkArea(monitor);
            _missingSavedMonitor = false;
            _savedMonitorDeviceId = monitor.DeviceId;
            // Offsets are stored in DIPs. For example, 300 px right of the work area at 144 DPI is
            // stored as 200.
            _savedOffsetX = (windowRect.Left - work.Left) * 96.0 / monitor.DpiX;
            _savedOffsetY = (windowRect.Top - work.Top) * 96.0 / monitor.DpiY;
            _layout.SetDetachedPosition(_instance.Id, Left, Top, monitor.Number);
            _layout.SetDetachedAnchor(_instance.Id, monitor.DeviceId, _savedOffsetX, _savedOffsetY);
            _layout.SetDetachedSize(_instance.Id, ActualWidth, ActualHeight);
        }

        private IntPtr ContentHeightWindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_MOVING's lParam points to the proposed window rect. Rewriting it and returning 1
            // keeps the live drag 16 DIPs inside the work area of the monitor under the cursor.
            if (message == WmMoving && !FluidPlacement)
            {
                var release = Marshal.PtrToStructure<PixelRect>(lParam);
                var monitors = MonitorGeometry.EnumerateMonitors();
                var monitor = GetCursorPos(out var p) ? FloatingPlacement.MonitorForPointer(monitors, new Point(p.X, p.Y)) ?? PlacementMonitor : PlacementMonitor;
                if (monitor != null)
                {
                    var work = FloatingPlacement.PixelWorkArea(monitor);
                    const double margin = 16;
                    var dpiX = monitor.DpiX;
                    var dpiY = monitor.DpiY;
                    // The margin is scaled to pixels for that monitor. For example, 16 DIPs at 144
                    // DPI is 24 px.
                    var marginX = margin * dpiX / 96.0;
                    var marginY = margin * dpiY / 96.0;
                    int w = release.Right - release.Left, h = release.Bottom - release.Top;
                    release.Left = (int)Math.Ceiling(Math.Clamp(release.Left, work.Left + marginX, Math.Max(work.Left + marginX, work.Right - marginX - w)));
                    release.Top = (int)Math.Ceiling(Math.Clamp(release.Top, work.Top + marginY, Math.Max(work.Top + marginY, work.Bottom - marginY - h)));
                    // Right and Bottom are rebuilt from the saved width and height, so clamping
                    // only moves the window and never resizes it.
                    release.Right = release.Left + w;
                    release.Bottom = release.Top + h;
                    Marshal.StructureToPtr(release, lParam, false);
                    handled = true;
                    return new IntPtr(1);
                }
            }
            if (message == WmGetMinMaxInfo)
            {
                // Raises only the vertical limits to 32767, so tall content is not capped at the
                // system's default maximum height.
                var minmax = Marshal.PtrToStructure<MinMaxInfo>(lParam);
                minmax.MaxSize.Y = 32767;
                minmax.MaxTrackSize.Y = 32767;
                Marshal.StructureToPtr(minmax, lParam, false);
            }
            return System.IntPtr.Zero;
        }

        /// <summary>
        /// Runs inside SourceInitialized. Failures are logged instead of thrown, so a failed effect
        /// leaves a working window without the tool-window or click-through setup.
        /// </summary>
        private void ApplyChrome()
        {
            try
            {
                WindowEffects.SetToolWindow(this, true);
                if (_startClickThrough)
                {
                    _clickThrough = true;
                    WindowEffects.SetClickThrough(this, true);
                    UpdateClickThroughWatch();
                }
            }
            catch (System.Exception ex)
            {
                Log.Warn("Widget window chrome effect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Explicit implementations route the host's Show and Hide to the window's own methods.
        /// </summary>
        void IWidgetHost.Show() => Show();
        void IWidgetHost.Hide() => Hide();

        /// <summary>
        /// Matches the Win32 MINMAXINFO layout: five points in declaration order.
        /// </summary>
        private struct MinMaxInfo
        {
            public PixelPoint Reserved;
            public PixelPoint MaxSize;
            public PixelPoint MaxPosition;
            public PixelPoint MinTrackSize;
            public PixelPoint MaxTrackSize;
        }

        /// <summary>
        /// A Win32 POINT: two 32-bit integers in pixels.
        /// </summary>
        private struct PixelPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// A Win32 RECT in pixels, with exclusive Right and Bottom, so width is Right − Left.
        /// </summary>
        private struct PixelRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
