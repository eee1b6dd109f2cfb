using FenveVex.App;
using FenveVex.Layouts;
using FenveVex.Monitoring;
using FenveVex.Widgets.Drive;
using Xunit;

namespace FenveVex.Tests.App;

public sealed class AppJoinTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fvx-app-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true); }

    [Fact]
    public async Task MetricsServiceReachesAWidgetThroughTheSession()
    {
        using var metrics = new MetricsService(new MetricsOptions { PollIntervalMs = 200 });
        var session = new MetricsSession(metrics);
        var vm = new DriveViewModel(new ImmediateMarshaller(), new DriveSettings());
        vm.Activate(session);
        Assert.False(vm.HasData);

        metrics.Start();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!vm.HasData && DateTime.UtcNow < deadline) await Task.Delay(50);

        Assert.True(vm.HasData);
        Assert.Equal(metrics.Latest.Drives[0].Name.TrimEnd('\\'), vm.Drives[0].Name);
        Assert.Same(metrics.Latest, session.Latest);
        Assert.True(session.IsRunning);
    }

    [Fact]
    public void SettingsStartFromDefaultsAndSurviveASaveAndReload()
    {
        var service = new AppSettingsService(_dir);
        Assert.Equal(("widgets", "dark", 1000, true), (service.Settings.DisplayMode, service.Settings.Theme, service.Settings.PollIntervalMs, service.Settings.AutomaticUpdates));

        service.Settings.Theme = "light";
        service.Settings.SidebarWidth = 420;
        service.Settings.LoadGpu = false;
        service.Save();

        var reloaded = new AppSettingsService(_dir).Settings;
        Assert.Equal(("light", 420.0, false), (reloaded.Theme, reloaded.SidebarWidth, reloaded.LoadGpu));
    }

    [Fact]
    public void ANewInstallationBacksUpTheLayoutAndActivatesTheDefault()
    {
        var settings = new AppSettings { DisplayMode = "sidebar", InstallationInstance = "first" };
        var layouts = new LayoutService(_dir);
        layouts.EnsureDefaults();
        Assert.True(layouts.Activate(LayoutPresets.Gaming));

        Assert.False(InstallationState.Apply("first", settings, layouts));
        Assert.Equal(LayoutPresets.Gaming, layouts.ActiveLayout.Name);

        Assert.True(InstallationState.Apply("second", settings, layouts));
        Assert.Equal(LayoutPresets.Default, layouts.ActiveLayout.Name);
        Assert.Equal(("second", "widgets"), (settings.InstallationInstance, settings.DisplayMode));
        Assert.Contains(layouts.LayoutNames, n => n.StartsWith("Before reinstall "));
    }
}
