/*
 * Typed base for widgets. Subclasses supply metadata, a view-model factory and a view factory. The
 * base creates default settings, converts settings through WidgetSettingsSerializer, and wires an
 * instance's settings, view model and view together, in that order.
 */
using System.Windows;

namespace FenveVex.SDK.Widgets;

public abstract class WidgetBase<TSettings, TViewModel> : IWidget
    where TSettings : WidgetSettings, new()
    where TViewModel : WidgetViewModel
{
    public abstract string Id { get; }

    public abstract string DisplayName { get; }

    public abstract string Description { get; }

    public abstract string Category { get; }

    public virtual WidgetSettings CreateDefaultSettings()
    {
        return new TSettings();
    }

    protected abstract TViewModel CreateViewModel(IServiceProvider services, TSettings settings);

    protected abstract FrameworkElement CreateView(TViewModel viewModel);

    public WidgetSettings DeserializeSettings(string json)
    {
        // Despite the null-forgiving operator, blank JSON still returns null, because the
        // serializer yields null in that case.
        return WidgetSettingsSerializer.Deserialize(typeof(TSettings), json)!;
    }

    public string SerializeSettings(WidgetSettings settings)
    {
        return WidgetSettingsSerializer.Serialize(settings);
    }

    public FrameworkElement CreateView(WidgetInstance instance)
    {
        // Null settings, or settings of another type, are replaced with fresh defaults and written
        // back. The instance and the view model then share one settings object.
        var typed = instance.Settings as TSettings ?? new TSettings();
        instance.Settings = typed;

        TViewModel vm = CreateViewModel(instance.Services, typed);
        instance.ViewModel = vm;

        FrameworkElement view = CreateView(vm);
        view.DataContext = vm;
        instance.View = view;

        return view;
    }
}
