using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Threading;
using FenveVex.Layouts;
using FenveVex.Monitoring;
using FenveVex.SDK.Session;
using FenveVex.SDK.WindowManagement;
using FenveVex.Theming;
using Microsoft.Extensions.DependencyInjection;

namespace FenveVex.App;

/// <summary>
/// The program's start: creates every service once, joins them through the container that widget
/// windows and widgets resolve from, shows the layout and the tray, and saves on exit.
/// Nothing closes the app but an explicit Shutdown (tray Exit, restart, update).
/// </summary>
public partial class App : Application
{
    private AppSettingsService _settingsService = null!;
    private MetricsService? _metrics;
    private SidebarWindow? _sidebar;
    private LayoutController? _layout;
    private TrayService? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartupTrace.Mark("App startup began");

        _settingsService = new AppSettingsService();
        var settings = _settingsService.Settings;

        var layouts = new LayoutService();
        layouts.EnsureDefaults();
        if (InstallationState.Apply(ReadInstallationId(), settings, layouts)) _settingsService.Save();

        // Applied before any window exists; the active layout's theme wins over the app setting.
        var theme = new ThemeManager();
        theme.Apply(Resources, ThemeManager.ParseOverride(layouts.ActiveLayout.Theme ?? settings.Theme));

        _metrics = new MetricsService(new MetricsOptions
        {
            PollIntervalMs = settings.PollIntervalMs,
            IncludeGpu = settings.LoadGpu,
            IncludeDrives = settings.LoadDrives,
            IncludeNetwork = settings.LoadNetwork,
        });
        _metrics.Start();

        // LayoutController is built by the container: widget windows resolve it, and it needs the
        // window service, which needs the container.
        var services = new ServiceCollection()
            .AddSingleton(settings)
            .AddSingleton(_settingsService)
            .AddSingleton<IThemeService>(theme)
            .AddSingleton<ILayoutService>(layouts)
            .AddSingleton<IMetricsService>(_metrics)
            .AddSingleton<ISessionContext>(new MetricsSession(_metrics))
            .AddSingleton<IThreadMarshaller>(new ThreadMarshaller(Dispatcher))
            .AddSingleton<IWidgetRegistry, WidgetRegistry>()
            .AddSingleton<IWidgetWindowService, WidgetWindowService>()
            .AddSingleton<SidebarWindow>()
            .AddSingleton<LayoutController>()
            .AddSingleton<AutoStartService>()
            .AddSingleton<TrayService>()
            .BuildServiceProvider();

        if (SensorDriver.MissingReason is not null && RuntimeInformation.OSArchitecture != Architecture.Arm64)
            new SensorSetupWindow().ShowDialog();

        _sidebar = services.GetRequiredService<SidebarWindow>();
        _layout = services.GetRequiredService<LayoutController>();
        // Before ApplyActiveLayout: the sidebar builds each card's menu as the card is added.
        _sidebar.AttachController(_layout);
        _layout.ApplyActiveLayout();
        _tray = services.GetRequiredService<TrayService>();

        if (settings.AutomaticUpdates) _ = CheckUpdatesAsync(manual: false, startup: true);
        StartupTrace.Mark("App startup finished");
    }

    /// <summary>
    /// Sign-out, restart or shutdown: WPF closes every window before OnExit, so the layout is
    /// written and the windows let go first, as the tray's Exit does.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        if (e.Cancel) return;
        _layout?.Dispose();
        _sidebar?.AllowClose();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _layout?.Dispose();
        _tray?.Dispose();
        _metrics?.Dispose();
        _settingsService.Save();
        base.OnExit(e);
    }

    /// <summary>Starts a new instance and closes this one (the caller has let the sidebar close).</summary>
    public void RestartApp()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? "DeskStats.exe", "--restarted") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Log.Warn("Restart failed: " + ex.Message);
            return;
        }
        _layout?.Dispose();
        Shutdown();
    }

    /// <summary>Checks for an update; a manual check reports its result, a start-up check asks first.</summary>
    public Task CheckUpdatesAsync(bool manual, bool startup = false)
        => UpdateService.CheckAsync(manual,
            saveState: () => { _layout?.FlushState(); _settingsService.Save(); },
            exit: () => { _layout?.Dispose(); _sidebar?.AllowClose(); Shutdown(); },
            startup);

    /// <summary>
    /// The id the setup program writes to installation.id beside the executable on each install;
    /// empty when there is none.
    /// </summary>
    private static string ReadInstallationId()
    {
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "installation.id");
            return File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warn("Could not read the installation id: " + ex.Message);
            return string.Empty;
        }
    }
}
