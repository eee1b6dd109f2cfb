/*
 * Checks every widget XAML view against its view model by reflection, reading the XAML as plain
 * XML from the source tree. Views lists each *View.xaml under the widgets project folder. The
 * theory maps each view's x:Class name to the matching view model type. Walk then checks each
 * binding path against the current data context type, switching that type to the item type inside
 * a DataTemplate below an ItemsSource binding.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FenveVex.Widgets.Cpu;
using Xunit;

namespace FenveVex.Tests.Widgets;

/// <summary>Reads the widget views' XAML (no WPF is loaded) and checks each binding against its view model.</summary>
public sealed class ViewBindingTests
{
    /// <summary>
    /// Captures the first identifier after {Binding and an optional Path=, so a dotted path is
    /// checked only by its first segment.
    /// </summary>
    private static readonly Regex BindingPath = new(@"^\{Binding\s+(?:Path=)?([A-Za-z_][A-Za-z0-9_]*)");
    private static readonly Assembly Widgets = typeof(CpuViewModel).Assembly;

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, so the widgets folder is
    /// found two levels above this file's folder, whatever the working directory is.
    /// </summary>
    private static string SourceFolder([System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "FenveVex.Widgets"));

    public static TheoryData<string> Views()
    {
        var data = new TheoryData<string>();
        // Sorting gives the theory cases a stable order; the stored paths are relative to the
        // widgets folder and are joined back to it when loaded.
        foreach (var file in Directory.GetFiles(SourceFolder(), "*View.xaml", SearchOption.AllDirectories).Order())
            data.Add(Path.GetRelativePath(SourceFolder(), file));
        return data;
    }

    [Fact]
    public void EveryWidgetHasItsView() => Assert.Equal(12, Views().Count);

    [Theory]
    [MemberData(nameof(Views))]
    public void EveryBindingPathIsAPublicMemberOfItsViewModel(string view)
    {
        var root = XDocument.Load(Path.Combine(SourceFolder(), view)).Root!;
        var viewClass = root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"))!.Value;
        // Removes the trailing View from the x:Class name and appends ViewModel, so a class named
        // CpuView maps to CpuViewModel; a missing type throws.
        var viewModel = Widgets.GetType(viewClass[..^"View".Length] + "ViewModel", throwOnError: true)!;
        var missing = new List<string>();
        Walk(root, viewModel, null, missing);
        Assert.Empty(missing);
    }

    private static void Walk(XElement element, Type context, Type? itemType, List<string> missing)
    {
        // Inside a DataTemplate, bindings resolve against the item type taken from the nearest
        // ItemsSource above, not against the view model.
        if (element.Name.LocalName == "DataTemplate" && itemType is not null) context = itemType;
        foreach (var attribute in element.Attributes())
        {
            var match = BindingPath.Match(attribute.Value);
            if (!match.Success) continue;
            var property = context.GetProperty(match.Groups[1].Value, BindingFlags.Public | BindingFlags.Instance);
            if (property is null) missing.Add($"{context.Name}.{match.Groups[1].Value} ({element.Name.LocalName}.{attribute.Name.LocalName})");
            else if (attribute.Name.LocalName == "ItemsSource")
                itemType = property.PropertyType.GetInterfaces().Append(property.PropertyType)
                    .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
        }
        // itemType is a local passed by value, so a type found on one element reaches only its
        // descendants and not its siblings.
        foreach (var child in element.Elements()) Walk(child, context, itemType, missing);
    }
}
