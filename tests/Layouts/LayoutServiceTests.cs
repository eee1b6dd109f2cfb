/*
 * Tests LayoutService against a private temporary folder: a saved and activated layout is read
 * back by a fresh service, a preset name is refused on save, a damaged layout file is restored
 * from its backup, and deleting the active layout falls back to the default preset. Each test can
 * build more than one LayoutService on the same folder, so anything passed between them goes only
 * through the files on disk.
 */
using FenveVex.Layouts;
using FenveVex.Layouts.Models;
using Xunit;

namespace FenveVex.Tests.Layouts;

public sealed class LayoutServiceTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own folder, because xUnit creates one class
    /// instance per test, so tests never see each other's files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fvx-layouts-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Deletes the folder and everything the services wrote into it; the check skips the delete
    /// when the folder was never created.
    /// </summary>
    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true); }

    [Fact]
    public void SavedLayoutIsActivatedAndReadBackByANewService()
    {
        var service = new LayoutService(_dir);
        service.EnsureDefaults();
        var layout = service.ActiveLayout;
        // The item gets distinctive values so that the reopened service's copy can be recognised
        // in the assertion below.
        layout.Items.Add(new LayoutItem { WidgetId = "weather", Placement = new WidgetPlacement { Docked = false, X = 42 } });

        service.SaveAs(layout, "Desk");
        Assert.True(service.Activate("Desk"));

        // A second service on the same folder must report Desk as active, so which layout is
        // active has to be stored on disk and not only in the first service's memory.
        var reopened = new LayoutService(_dir);
        reopened.EnsureDefaults();
        Assert.Equal("Desk", reopened.ActiveLayout.Name);
        Assert.Contains(reopened.ActiveLayout.Items, i => i.WidgetId == "weather" && i.Placement.X == 42 && !i.Placement.Docked);
        Assert.Contains("Desk", reopened.LayoutNames);
    }

    [Fact]
    public void PresetNamesAreRecognisedInAnyCasing()
    {
        Assert.Equal(LayoutPresets.Gaming, LayoutPresets.TryGet("gAMING")!.Name);
        // Lower-case "default" is still taken as a preset name, so saving a layout under it
        // throws.
        Assert.Throws<ArgumentException>(() => new LayoutService(_dir).SaveAs(new Layout(), "default"));
    }

    [Fact]
    public void DamagedLayoutFileFallsBackToItsBackup()
    {
        var service = new LayoutService(_dir);
        service.EnsureDefaults();
        var layout = service.ActiveLayout;
        layout.Theme = "light";
        service.SaveAs(layout, "Desk");
        layout.Theme = "dark";
        service.SaveAs(layout, "Desk");   // the first save becomes the backup

        // Overwrites the main file with broken JSON, so the next read must fall back to the
        // backup, which holds the light theme from the first save.
        File.WriteAllText(Path.Combine(_dir, "Desk.json"), "{ not json");

        var restored = new LayoutService(_dir).Get("Desk");
        Assert.NotNull(restored);
        Assert.Equal("Desk", restored!.Name);
        Assert.Equal("light", restored.Theme);
    }

    [Fact]
    public void DeletingTheActiveLayoutFallsBackToDefaultAndSaysSo()
    {
        var service = new LayoutService(_dir);
        service.EnsureDefaults();
        service.SaveAs(service.ActiveLayout, "Desk");
        Assert.True(service.Activate("Desk"));
        var changes = 0;
        // The handler is attached only after activation, so the count covers only what Delete
        // causes, and exactly one change is expected.
        service.ActiveLayoutChanged += (_, _) => changes++;

        Assert.True(service.Delete("Desk"));

        Assert.Equal(LayoutPresets.Default, service.ActiveLayout.Name);
        Assert.Equal(1, changes);
    }
}
