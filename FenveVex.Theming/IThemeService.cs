using System;
using System.Windows;

namespace FenveVex.Theming;

/// <summary>The app's two themes; Dark is the default.</summary>
public enum ThemeKind
{
    Dark,
    Light,
}

/// <summary>Applies a theme to the application's resources and tells windows when it changed.</summary>
public interface IThemeService
{
    ThemeKind Current { get; }

    event EventHandler<ThemeKind>? ThemeChanged;

    void Apply(ResourceDictionary appResources, ThemeKind? kind = null);
}
