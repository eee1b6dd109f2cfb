using System.Windows.Controls;

namespace FenveVex.Widgets.Weather;

public partial class WeatherView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; all data comes through bindings to WeatherViewModel.
    /// </summary>
    public WeatherView() => InitializeComponent();
}
