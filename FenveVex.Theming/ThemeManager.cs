using System;
using System.Collections.Generic;
using System.Windows;

namespace FenveVex.Theming;

/// <summary>
/// Single point of theme application.
///
/// <para>
/// Theme dictionaries are merged into the given resource dictionary's <c>MergedDictionaries</c>.
/// The currently applied dictionary is tracked and replaced rather than stacked.
/// </para>
/// </summary>
public sealed class ThemeManager : IThemeService
{
    private const string PackPrefix = "pack://application:,,,/FenveVex.Theming;component/Themes/";

    private readonly Dictionary<ThemeKind, string> _uris = new()
    {
        [ThemeKind.Dark] = PackPrefix + "Dark.xaml",
        [ThemeKind.Light] = PackPrefix + "Light.xaml",
    };

    private ResourceDictionary? _applied;

    public ThemeKind Current { get; private set; }

    /// <summary>Builds (but does not apply) the dictionary for a theme.</summary>
    public static ResourceDictionary LoadDictionary(ThemeKind kind) => new()
    {
        Source = new Uri(PackPrefix + (kind == ThemeKind.Light ? "Light.xaml" : "Dark.xaml")),
    };

    /// <summary>Parses the settings value <c>dark</c> | <c>light</c> | <c>auto</c> into an override.</summary>
    public static ThemeKind? ParseOverride(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "dark" => ThemeKind.Dark,
        "light" => ThemeKind.Light,
        _ => null,
    };

    public event EventHandler<ThemeKind>? ThemeChanged;

    public void Apply(ResourceDictionary appResources, ThemeKind? kind = null)
    {
        // A null kind reapplies Current, which starts at the enum's default value.
        var target = kind ?? Current;
        try
        {
            // The old dictionary is removed first, so only one theme dictionary is merged at a
            // time.
            if (_applied is not null)
            {
                appResources.MergedDictionaries.Remove(_applied);
                _applied = null;
            }
            // An exception from here on is only logged. By then the previous dictionary is already
            // removed and Current is unchanged.
            var dict = new ResourceDictionary { Source = new Uri(_uris[target]) };
            appResources.MergedDictionaries.Add(dict);
            _applied = dict;
            // Current and ThemeChanged are updated only after the new dictionary has been merged.
            Current = target;
            Core.Diagnostics.Log.Info($"Theme applied: {target}");
            ThemeChanged?.Invoke(this, target);
        }
        catch (Exception ex)
        {
            Core.Diagnostics.Log.Error($"Failed to apply theme {target}", ex);
        }
    }
}
